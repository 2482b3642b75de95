/*
 * Builds a cash and bank movement report for the signed-in user's firm. The filter bar's controls
 * write the date range, account type, account, direction and transfer switch into private fields
 * as they change. Nothing is read until the Listele button calls Yenile, and the grid rows come
 * from Getir. Getir reads one statement per selected account, treats debits as collections and
 * credits as payments, and drops transfer rows. It then sorts and searches the rows, and collects
 * read failures that OzetMetni appends to the summary line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kasa / Banka Tahsilat - Ödeme raporu.
///
/// Seçilen tarih aralığı için kasa ve banka hesaplarının hareketlerini
/// CariServis.Ekstre'den okur. Yön filtresi ile sadece tahsilatlar veya sadece
/// ödemeler listelenebilir; karşı hesabı bir kasa/banka olan kayıtlar "virman"
/// sayılır ve gizlenebilir, böylece gerçek tahsilat/ödemeler kalır.
/// </summary>
public sealed class TahsilatOdemeRaporForm : BaseListForm<TahsilatOdemeSatir>
{
    protected override string EkranBaslik => "Tahsilat / Ödeme Raporu";
    protected override string AramaIpucu => "Açıklama / karşı hesap / fiş no ara…";
    protected override bool EkleVar => false;   // hesap raporu: tek tek kayıt ekleme yok
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool PdfVar => true;
    protected override bool DurumSekmeleriVar => false;

    /// <summary>
    /// Format is "dd.MM.yyyy - dd.MM.yyyy", plus a direction suffix only when _yon is 1 or 2.
    /// </summary>
    protected override string RaporDonem => $"{_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}"
        + (_yon == 1 ? " · Tahsilatlar" : _yon == 2 ? " · Ödemeler" : "");

    /// <summary>
    /// The default range runs from the first day of the current month to today. Getir and
    /// RaporDonem read these fields at use time, so picker changes apply on the next listing.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _t2 = DateTime.Today;
    private int _tip;             // 0 = kasa+banka, 100 = kasa, 102 = banka
    private int _hesapId;         // 0 = tümü
    private int _yon;             // 0 = tümü, 1 = tahsilat, 2 = ödeme
    private bool _virmanGizle = true;
    private ComboBox _hesapCombo = null!;
    private List<KasaBanka> _hesaplar = new();

    /// <summary>
    /// ToString is what the account combo displays; Trim drops the leading space when Kodu is
    /// empty.
    /// </summary>
    private sealed record KasaBanka(int Id, string Kodu, string Ad, int Tip)
    {
        public override string ToString() => (Kodu + " " + Ad).Trim();
    }

    protected override Control? UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2),
            WrapContents = false,
        };
        // Only the date part is kept, so both bounds stay at midnight like the initial values.
        var t1 = Picker(_t1); t1.ValueChanged += (_, _) => _t1 = t1.Value.Date;
        var t2 = Picker(_t2); t2.ValueChanged += (_, _) => _t2 = t2.Value.Date;

        var tipCombo = Combo(140); tipCombo.Items.AddRange(new object[] { "Kasa + Banka", "Kasa", "Banka" });
        tipCombo.SelectedIndex = 0;

        _hesapCombo = Combo(240);
        // If loading fails, the list is empty: the combo shows only the "all" entry, and Getir
        // reads nothing and reports no warning.
        try { _hesaplar = KasaBankaHesaplari(); } catch { _hesaplar = new List<KasaBanka>(); }
        HesapComboDoldur(_hesapCombo, _hesaplar, _tip);
        tipCombo.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 maps to 100, index 2 to 102, anything else to 0. Refilling the account combo
            // resets it to the "all" entry, so _hesapId returns to 0.
            _tip = tipCombo.SelectedIndex == 1 ? 100 : tipCombo.SelectedIndex == 2 ? 102 : 0;
            HesapComboDoldur(_hesapCombo, _hesaplar, _tip);
        };
        // The "— Tümü —" entry is a string, not a KasaBanka, so selecting it yields 0, which means
        // every account.
        _hesapCombo.SelectedIndexChanged += (_, _) => _hesapId = (_hesapCombo.SelectedItem as KasaBanka)?.Id ?? 0;

        var yonCombo = Combo(130); yonCombo.Items.AddRange(new object[] { "Tümü", "Tahsilatlar", "Ödemeler" });
        yonCombo.SelectedIndex = 0;
        // The combo index is used directly as _yon: 0 all, 1 collections, 2 payments.
        yonCombo.SelectedIndexChanged += (_, _) => _yon = yonCombo.SelectedIndex;

        var virman = new CheckBox
        {
            Text = "Kasa/banka arası virmanları gösterme",
            Checked = true,
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(8, 9, 8, 0),
        };
        // The checkbox starts checked, matching the initial value of _virmanGizle.
        virman.CheckedChanged += (_, _) => _virmanGizle = virman.Checked;

        var git = new PosButton
        {
            Text = "Listele",
            Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34),
            Margin = new Padding(10, 2, 0, 2),
        };
        git.Click += (_, _) => Yenile();

        bar.Controls.Add(Etiket("Tarih:")); bar.Controls.Add(t1);
        bar.Controls.Add(Etiket("—")); bar.Controls.Add(t2);
        bar.Controls.Add(Etiket("Tür:")); bar.Controls.Add(tipCombo);
        bar.Controls.Add(Etiket("Hesap:")); bar.Controls.Add(_hesapCombo);
        bar.Controls.Add(Etiket("Yön:")); bar.Controls.Add(yonCombo);
        bar.Controls.Add(virman); bar.Controls.Add(git);
        return bar;
    }

    /// <summary>
    /// The "all" entry always sits at index 0, followed by accounts of the given type, or by every
    /// account when tip is 0. Any previous selection is lost.
    /// </summary>
    private static void HesapComboDoldur(ComboBox combo, List<KasaBanka> hesaplar, int tip)
    {
        combo.Items.Clear();
        combo.Items.Add("— Tümü —");
        foreach (var h in hesaplar.Where(h => tip == 0 || h.Tip == tip))
            combo.Items.Add(h);
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Reads the firm's type 100 and 102 accounts, skipping rows flagged SIL and rows whose UCHESAP
    /// is 0; a null UCHESAP counts as included. The name uses a trimmed, non-empty ACIKLAMA,
    /// otherwise UNVANI, otherwise "". Rows are ordered by type, then by code.
    /// </summary>
    private static List<KasaBanka> KasaBankaHesaplari()
        => SpHelper.SorguTablo(@"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU,
                     ISNULL(NULLIF(LTRIM(RTRIM(ACIKLAMA)),''), ISNULL(UNVANI,'')) ADI, HESAPTIPID
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND HESAPTIPID IN (100,102) AND ISNULL(SIL,0)=0 AND ISNULL(UCHESAP,1)<>0
              ORDER BY HESAPTIPID, KODU", ("@F", Auth.Oturum.Kullanici.FirmaId))
           .Rows.Cast<DataRow>()
           .Select(r => new KasaBanka(r.Tam("HESAPID"), r.Str("KODU"), r.Str("ADI").Trim(), r.Tam("HESAPTIPID")))
           .ToList();

    /// <summary>
    /// These nine columns must stay in the same order as the array built in SatirDegerleri; the two
    /// amount columns use N2 formatting.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("fisno", "Fiş No", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("belge", "Belge No", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("tur", "Fiş Türü", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("acik", "Açıklama", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("kasa", "Kasa / Banka", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("karsi", "Karşı Hesap", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("tahsil", "Tahsilat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("odeme", "Ödeme", 10, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    // Okunamayan hesaplar için uyarılar (özet metnine eklenir).
    private readonly List<string> _uyarilar = new();

    protected override IEnumerable<TahsilatOdemeSatir> Getir(GridSorgu sorgu)
    {
        // Warnings are cleared on each fetch, so the summary reports only the latest listing's
        // failures.
        _uyarilar.Clear();
        // Uses the same type rule as the combo plus the chosen account id; with _hesapId 0, every
        // account of the chosen type is read.
        var secili = _hesaplar
            .Where(h => (_tip == 0 || h.Tip == _tip) && (_hesapId == 0 || h.Id == _hesapId))
            .ToList();

        // Virman filtresi için tüm kasa/banka adları kullanılır (yalnızca seçili
        // hesaplar değil): karşı hesabı herhangi bir kasa/banka olan hareket virmandır.
        var kasaBankaAdlari = new HashSet<string>(
            _hesaplar.Select(h => h.Ad).Where(a => a.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        var liste = new List<TahsilatOdemeSatir>();
        foreach (var h in secili)
        {
            System.Data.DataTable t;
            try
            {
                // A failing statement is recorded as "name: message", and the loop moves on, so
                // the other accounts still appear.
                t = CariServis.Ekstre(h.Id, _t1, _t2);
            }
            catch (Exception ex)
            {
                _uyarilar.Add($"{h.Ad}: {ex.Message}");
                continue;
            }
            foreach (DataRow r in t.Rows)
            {
                // A missing or null column counts as 0, and rows with both amounts at 0 are
                // dropped. For example, BORC 250 and ALACAK 0 is skipped when _yon is 2, and kept
                // as a 250 collection when _yon is 0 or 1.
                var borc = Sayi(r, "BORC");
                var alacak = Sayi(r, "ALACAK");
                if (borc == 0 && alacak == 0) continue;
                if (_yon == 1 && borc == 0) continue;       // sadece tahsilatlar
                if (_yon == 2 && alacak == 0) continue;     // sadece ödemeler
                var karsi = Metin(r, "KARSIHESAP");
                // The match is a case-insensitive comparison against account names only. An empty
                // KARSIHESAP never counts as a transfer, and accounts with empty names can never
                // be matched.
                if (_virmanGizle && karsi.Length > 0 && kasaBankaAdlari.Contains(karsi)) continue; // virman
                // Tarih is null when the column is missing or not a DateTime; KasaBanka falls back
                // to the account code when the name is empty.
                liste.Add(new TahsilatOdemeSatir
                {
                    Tarih = t.Columns.Contains("TARIH") && r["TARIH"] is DateTime d ? d : null,
                    FisNo = Metin(r, "FISNO"),
                    BelgeNo = Metin(r, "BELGENO"),
                    FisTuru = Metin(r, "FISTURADI"),
                    Aciklama = Metin(r, "ACIKLAMA"),
                    KasaBanka = h.Ad.Length > 0 ? h.Ad : h.Kodu,
                    KarsiHesap = karsi,
                    Tahsilat = borc,
                    Odeme = alacak,
                });
            }
        }

        // Null dates sort first through DateTime.MinValue. ToList fixes the sorted order before
        // the search filter runs.
        IEnumerable<TahsilatOdemeSatir> sirali = liste
            .OrderBy(s => s.Tarih ?? DateTime.MinValue)
            .ThenBy(s => s.FisNo)
            .ToList();

        // The search is a case-insensitive substring test over four text fields; for example,
        // "kira" matches an Aciklama of "Ofis Kira Ödemesi". With an empty query, every row is
        // returned.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return sirali;
        return sirali.Where(s => s.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.KarsiHesap.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.FisNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.BelgeNo.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both helpers return 0 or "" for a missing column or DBNull, so statements with fewer columns
    /// still load. Non-numeric text makes Convert.ToDecimal throw.
    /// </summary>
    private static decimal Sayi(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToDecimal(r[kolon]) : 0;
    private static string Metin(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToString(r[kolon])!.Trim() : "";

    /// <summary>
    /// Amounts stay decimal so the N2 column format applies to them; only the date is turned into
    /// text here.
    /// </summary>
    protected override object?[] SatirDegerleri(TahsilatOdemeSatir s) =>
    [
        s.Tarih?.ToString("dd.MM.yyyy") ?? "",
        s.FisNo,
        s.BelgeNo,
        s.FisTuru,
        s.Aciklama,
        s.KasaBanka,
        s.KarsiHesap,
        s.Tahsilat,
        s.Odeme,
    ];

    /// <summary>
    /// Net is collections minus payments: Tahsilat 1500 and Ödeme 400 gives Net 1100. Warnings from
    /// the last Getir follow the totals.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<TahsilatOdemeSatir> kayitlar)
    {
        var t = kayitlar.Sum(s => s.Tahsilat);
        var o = kayitlar.Sum(s => s.Odeme);
        var ts = $"{kayitlar.Count} hareket · Tahsilat {t.ToString("N2", Tr)} · Ödeme {o.ToString("N2", Tr)} · Net {(t - o).ToString("N2", Tr)}";
        if (_uyarilar.Count > 0) ts += "   — Okunamayan: " + string.Join(" | ", _uyarilar);
        return ts;
    }

    private static Label Etiket(string t) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Margin = new Padding(8, 10, 4, 0),
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short,
        Value = v, Width = 120, Font = new Font("Segoe UI", 10),
        Margin = new Padding(0, 5, 0, 0),
    };

    /// <summary>
    /// DropDownList blocks typed text, so SelectedIndex always points to a listed item, which the
    /// index mappings above rely on.
    /// </summary>
    private static ComboBox Combo(int w) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = w,
        Font = new Font("Segoe UI", 9.5f),
        Margin = new Padding(0, 5, 12, 0),
    };
}
