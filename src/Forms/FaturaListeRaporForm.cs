/*
 * Lists invoice headers of every type for a date range, narrowed by the filter bar. Controls in
 * UstFiltreBar only update the fields _t1, _t2, _fisTurId, _depoId and _subeId; the Listele button
 * calls Yenile. Getir reads those fields, loads invoices by date and status, filters by type,
 * depot and branch in memory, then refreshes the branch and depot name dictionaries.
 * SatirDegerleri turns each record into cells in KolonlariKur's column order, looking names up in
 * those dictionaries, and OzetMetni totals the listed records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

// Fatura Liste Raporu: tüm tiplerdeki faturaları tek listede gösterir. BaseListForm
// mimarisi (tarih aralığı + listele + PDF devralma); burada sadece fatura tiplerine
// özel sorgu ve kolonlar var.
public sealed class FaturaListeRaporForm : BaseListForm<FaturaBaslik>
{
    // Default filtreler: bu ay, tüm fatura tipleri + tüm depolar + tüm şubeler.
    private DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _t2 = DateTime.Today;
    /// <summary>
    /// An id of 0 in _fisTurId, _depoId or _subeId means no filter: the "— Tümü —" entries carry id
    /// 0, and Getir filters only on ids above 0.
    /// </summary>
    private int _fisTurId;
    private int _depoId;
    private int _subeId;
    // Şube/depo ad cache'i — satır başına DB'ye gitmemek için Getir'de bir kez
    // doldurulur.
    private Dictionary<int, string> _subeAdlari = new();
    private Dictionary<int, string> _depoAdlari = new();

    protected override string EkranBaslik => "Fatura Liste Raporu";
    protected override string AramaIpucu => "Fatura no, ünvan veya açıklama ara…";
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool PdfVar => true;
    /// <summary>
    /// Both dates are shown as day.month.year and are read from the fields at that moment, not from
    /// the last Listele.
    /// </summary>
    protected override string RaporDonem => $"{_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}";

    protected override Control? UstFiltreBar()
    {
        FlowLayoutPanel bar = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2),
            WrapContents = false
        };

        Label lbl1 = Etiket("Tarih:");
        DateTimePicker dt1 = Picker(_t1);
        // Only the date part is stored, dropping any time of day the picker carries.
        dt1.ValueChanged += (_, _) => _t1 = dt1.Value.Date;

        Label lblSep = Etiket("—");
        DateTimePicker dt2 = Picker(_t2);
        dt2.ValueChanged += (_, _) => _t2 = dt2.Value.Date;

        Label lblTur = Etiket("Fatura Türü:");
        ComboBox cmbTur = Combo(170);
        cmbTur.Items.Add(new FisTur(0, "— Tümü —"));
        try
        {
            foreach (FisTur ft in FaturaServis.FisTurler(null))
                cmbTur.Items.Add(ft);
        }
        catch
        {
            // Fiş türleri okunamazsa yalnızca Tümü kalır.
        }
        cmbTur.SelectedIndex = 0;
        // For example, choosing a type with Id 3 sets _fisTurId to 3, and the next Getir keeps
        // only rows with FisTurId 3.
        cmbTur.SelectedIndexChanged += (_, _) =>
            _fisTurId = cmbTur.SelectedItem is FisTur f ? f.Id : 0;

        Label lblDepo = Etiket("Depo:");
        ComboBox cmbDepo = Combo(150);
        cmbDepo.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try
        {
            foreach (FaturaTanim d in FaturaServis.Depolar())
                cmbDepo.Items.Add(d);
        }
        catch { /* ana_depo_lst erişilemezse Tümü yeter. */ }
        cmbDepo.SelectedIndex = 0;
        cmbDepo.SelectedIndexChanged += (_, _) =>
            _depoId = cmbDepo.SelectedItem is FaturaTanim d ? d.Id : 0;

        Label lblSube = Etiket("Şube:");
        ComboBox cmbSube = Combo(150);
        cmbSube.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try
        {
            foreach (FaturaTanim s in FaturaServis.Subeler())
                cmbSube.Items.Add(s);
        }
        catch { /* Şubeler tablosu okunamazsa yalnızca Tümü. */ }
        cmbSube.SelectedIndex = 0;
        cmbSube.SelectedIndexChanged += (_, _) =>
            _subeId = cmbSube.SelectedItem is FaturaTanim s ? s.Id : 0;

        PosButton btn = new()
        {
            Text = "Listele",
            Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34),
            Margin = new Padding(10, 2, 0, 2)
        };
        // Changing a filter does not reload the list on its own; the new values take effect when
        // this button calls Yenile.
        btn.Click += (_, _) => Yenile();

        bar.Controls.Add(lbl1);
        bar.Controls.Add(dt1);
        bar.Controls.Add(lblSep);
        bar.Controls.Add(dt2);
        bar.Controls.Add(lblTur);
        bar.Controls.Add(cmbTur);
        bar.Controls.Add(lblDepo);
        bar.Controls.Add(cmbDepo);
        bar.Controls.Add(lblSube);
        bar.Controls.Add(cmbSube);
        bar.Controls.Add(btn);
        return bar;
    }

    private static Label Etiket(string t) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Margin = new Padding(8, 10, 4, 0)
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short,
        Value = v,
        Width = 120,
        Font = new Font("Segoe UI", 10f),
        Margin = new Padding(0, 5, 0, 0)
    };

    private static ComboBox Combo(int w) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = w,
        Font = new Font("Segoe UI", 9.5f),
        Margin = new Padding(0, 5, 12, 0)
    };

    protected override void KolonlariKur()
    {
        Kol("fatno", "Fatura No", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("fistur", "Fatura Türü", 13, DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan", "Cari Ünvan", 22, DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("depo", "Depo", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("net", "Net (KDV hariç)", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kdv", "KDV", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Genel Toplam", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("aciklama", "Açıklama", 15, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<FaturaBaslik> Getir(GridSorgu sorgu)
    {
        // The service is queried by date range and sorgu.Durum only; the type, depot and branch
        // filters below run in memory, each producing a new list.
        List<FaturaBaslik> tum = FaturaServis.Listele(null, _t1, _t2, sorgu.Durum);

        if (_fisTurId > 0)
            tum = tum.Where(f => f.FisTurId == _fisTurId).ToList();
        if (_depoId > 0)
            tum = tum.Where(f => f.DepoId == _depoId).ToList();
        if (_subeId > 0)
            tum = tum.Where(f => f.SubeId == _subeId).ToList();

        // Ad sözlüklerini Getir başına bir kez doldur; satır başına DB'ye gitmek
        // gereksiz round-trip olur.
        try
        {
            // ToDictionary throws on a duplicate Id, and any failure here leaves an empty
            // dictionary, so the rows show blank branch or depot names instead of the list
            // failing.
            _subeAdlari = FaturaServis.Subeler().ToDictionary(s => s.Id, s => s.Ad);
        }
        catch { _subeAdlari = new(); }
        try
        {
            _depoAdlari = FaturaServis.Depolar().ToDictionary(d => d.Id, d => d.Ad);
        }
        catch { _depoAdlari = new(); }

        // An empty or whitespace-only search returns the filtered list unchanged; otherwise a row
        // matches when the trimmed text occurs, ignoring case, in its number, title or
        // description.
        string q = sorgu.Arama.Trim();
        if (q.Length == 0)
            return tum;

        return tum.Where(f =>
            f.FatNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(FaturaBaslik f)
    {
        // An id of 0, or an id missing from the dictionary, gives an empty string; since the
        // dictionaries are filled in Getir, rows built before any Getir show no names.
        string? subeAd =
            f.SubeId > 0 && _subeAdlari.TryGetValue(f.SubeId, out string? s) ? s : "";
        string? depoAd =
            f.DepoId > 0 && _depoAdlari.TryGetValue(f.DepoId, out string? d) ? d : "";
        // The ten values must keep the order and count of KolonlariKur's columns, and amounts are
        // passed as numbers so the N2 column format applies; a blank FatNo shows the id instead,
        // so FatId 57 gives "ID:57".
        return
        [
            f.FatNo.Length > 0 ? f.FatNo : $"ID:{f.FatId}",
            f.Tarih.ToString("dd.MM.yyyy"),
            f.FisTurAdi,
            f.Unvani,
            subeAd,
            depoAd,
            f.NToplam,
            f.Kdv,
            f.GToplam,
            f.Aciklama
        ];
    }

    protected override string OzetMetni(IReadOnlyList<FaturaBaslik> kayitlar)
    {
        // Sums net, VAT and grand total over the given records, each formatted to two decimals
        // with Tr; for two invoices with net 100 and 50.5, the net part reads 150.50 in Tr's
        // separators.
        return $"{kayitlar.Count} fatura · Net {kayitlar.Sum(f => f.NToplam).ToString("N2", Tr)} · " +
               $"KDV {kayitlar.Sum(f => f.Kdv).ToString("N2", Tr)} · Genel Toplam {kayitlar.Sum(f => f.GToplam).ToString("N2", Tr)}";
    }
}
