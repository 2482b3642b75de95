/*
 * Builds a list of candidate current accounts for a reconciliation over a date range, lets the
 * operator untick the ones to leave out, and saves the ticked ones. Yukle sets the default period
 * and fills the combo boxes. Hesapla reads the filters through KriterOku, asks MutabakatServis for
 * the matching accounts, and fills the grid, keeping each detail record in its row's Tag. Checkbox
 * edits refresh the summary line through OzetYaz. Kaydet saves only the ticked records, and only
 * while the period and account types still match _kriter, the criteria kept from the last Hesapla.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari mutabakat oluşturma: tarih aralığı + müşteri/tedarikçi/hesap grubu/minimum bakiye/e-posta
/// filtreleriyle aday cariler hesaplanır, operatör işaretleyip kaydeder.
/// </summary>
public sealed class MutabakatOlusturForm : BaseKartForm
{
    /// <summary>
    /// Set only by a successful Kaydet from the id MutabakatServis.Kaydet returns; it stays 0
    /// otherwise.
    /// </summary>
    public int YeniId { get; private set; }
    protected override string EkranBaslik => "Yeni Cari Mutabakat";
    protected override string KaydetMetni => "✓  F5 Mutabakatı Kaydet";

    // Dönem/filtre
    private readonly DateTimePicker _t1 = new()
    { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10F) };
    private readonly DateTimePicker _t2 = new()
    { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10F) };
    private readonly ComboBox _tip = UretimUi.Combo(200);
    private readonly ComboBox _grup1 = UretimUi.Combo(200);
    private readonly ComboBox _grup2 = UretimUi.Combo(200);
    private readonly TextBox _minBakiye = UretimUi.Kutu(100);
    private readonly TextBox _aciklama = UretimUi.Kutu(470);
    private readonly CheckBox _sifir = new()
    { Text = "Bakiyesi sıfır olanları da dahil et", AutoSize = true, Font = new Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin };
    private readonly CheckBox _epostali = new()
    { Text = "Yalnız e-posta adresi olan cariler", AutoSize = true, Font = new Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin };
    private readonly PosButton _hesapla = new()
    { Text = "Hesapla", Size = new Size(130, 34), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };

    // Onay ızgarası
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly Label _ozet = new()
    { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };

    /// <summary>
    /// Rows from the last successful Hesapla; the summary uses its count as the "total" figure.
    /// </summary>
    private List<MutabakatDetay> _sonuc = [];
    /// <summary>
    /// Null until Hesapla runs, and Kaydet refuses to save while it is null.
    /// </summary>
    private MutabakatKriter? _kriter;

    public MutabakatOlusturForm()
    {
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1180, 700);
        MinimumSize = new Size(980, 560);
    }

    protected override Control Govde()
    {
        const int S = 38;
        // Top of layout row r: 26 + r * 38, so row 0 is at 26, row 1 at 64 and row 2 at 102.
        int Y(int r) => 26 + (r * S);

        var kok = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        var sol = new GroupBox
        {
            Dock = DockStyle.Top, Height = 160, Text = "Dönem ve Filtreler",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), BackColor = UiTema.Panel,
        };
        sol.Controls.Add(UretimUi.Etiket("Başlangıç", 16, Y(0)));
        UretimUi.Yerlestir(sol, _t1, 120, Y(0));
        sol.Controls.Add(UretimUi.Etiket("Bitiş", 360, Y(0)));
        UretimUi.Yerlestir(sol, _t2, 470, Y(0));
        sol.Controls.Add(UretimUi.Etiket("Hesaplar", 700, Y(0)));
        UretimUi.Yerlestir(sol, _tip, 820, Y(0));

        sol.Controls.Add(UretimUi.Etiket("Hesap Grubu 1", 16, Y(1)));
        UretimUi.Yerlestir(sol, _grup1, 120, Y(1));
        sol.Controls.Add(UretimUi.Etiket("Hesap Grubu 2", 360, Y(1)));
        UretimUi.Yerlestir(sol, _grup2, 470, Y(1));
        sol.Controls.Add(UretimUi.Etiket("En az bakiye", 700, Y(1)));
        UretimUi.Yerlestir(sol, _minBakiye, 820, Y(1));

        sol.Controls.Add(UretimUi.Etiket("Açıklama", 16, Y(2)));
        UretimUi.Yerlestir(sol, _aciklama, 120, Y(2));
        _sifir.Location = new Point(600, Y(2) + 3);
        sol.Controls.Add(_sifir);
        _epostali.Location = new Point(820, Y(2) + 3);
        sol.Controls.Add(_epostali);

        _hesapla.Renk = UiTema.Vurgu; _hesapla.RenkAlt = UiTema.VurguKoyu;
        // Y(1) - 4 = 60, so the taller button lines up with the second filter row, right of the
        // minimum balance box.
        _hesapla.Location = new Point(940, Y(1) - 4);
        _hesapla.Click += (_, _) => Hesapla();
        sol.Controls.Add(_hesapla);

        // Onay ızgarası + toplu seçim
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTema.Panel };
        var tumunu = new PosButton
        { Text = "Tümünü Seç", Size = new Size(130, 32), Location = new Point(8, 6), Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        var hicbiri = new PosButton
        { Text = "Hiçbirini Seçme", Size = new Size(150, 32), Location = new Point(146, 6), Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        tumunu.Click += (_, _) => SecimYap(true);
        hicbiri.Click += (_, _) => SecimYap(false);
        _ozet.Location = new Point(310, 13);
        alt.Controls.AddRange([tumunu, hicbiri, _ozet]);

        UiTema.IzgaraStil(_grid);
        // The grid must be editable for the "sec" checkbox column; Kolon makes every text column
        // read-only on its own.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;

        // The checkbox column must stay at index 0, because the CellValueChanged handler below
        // checks ColumnIndex == 0.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sec", HeaderText = "", FillWeight = 4 });
        Kolon("kodu", "Kod", 11); Kolon("aciklama", "Açıklama", 18); Kolon("unvan", "Ünvan", 22);
        Kolon("email", "E-posta", 16);
        Kolon("devir", "Devir", 10, true);
        Kolon("borc", "Dönem Borç", 10, true);
        Kolon("alacak", "Dönem Alacak", 10, true);
        Kolon("bakiye", "Bakiye", 10, true);
        Kolon("yon", "B/A", 5);

        // Onay checkbox'ı tıklanınca özet anında güncellensin.
        _grid.CellValueChanged += (_, e) => { if (e.ColumnIndex == 0) OzetYaz(); };
        // Commits a checkbox click at once, so CellValueChanged fires and the summary updates
        // before the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        // The grid is added first so the top filter group and bottom bar are docked before it, and
        // it fills the space left between them.
        kok.Controls.Add(_grid);
        kok.Controls.Add(alt);
        kok.Controls.Add(sol);
        return kok;
    }

    protected override void Yukle()
    {
        var bugun = DateTime.Today;
        // The default period runs from 1 January of the current year up to today.
        _t1.Value = new DateTime(bugun.Year, 1, 1);
        _t2.Value = bugun;

        // Id 0 stands for both choices: KriterOku expands it to the list [120, 320], and any other
        // Id becomes a one-item list.
        _tip.Items.AddRange([new Secim(0, "Alıcı + Satıcı"), new Secim(120, "Alıcılar (120)"), new Secim(320, "Satıcılar (320)")]);
        _tip.SelectedIndex = 0;

        GrupDoldur(_grup1, 1);
        GrupDoldur(_grup2, 2);

        DurumYaz("Dönemi ve filtreleri seçip \"Hesapla\"ya basın; listeden istemediğiniz carilerin işaretini kaldırıp F5 ile kaydedin.");
    }

    private static void GrupDoldur(ComboBox cb, int tip)
    {
        // The first entry always has Id 0, which KriterOku turns into null, meaning no group
        // filter.
        cb.Items.Add(new Secim(0, "— Tümü —"));
        try
        {
            // Shows "code — name" when the group has a code, and the bare name when it does not.
            foreach (var g in TanimServis.MuhGruplarTip(tip))
                cb.Items.Add(new Secim(g.Id, g.Kodu.Length > 0 ? g.Kodu + " — " + g.Adi : g.Adi));
        }
        catch { /* muhasebe hesap grubu yoksa filtre de uygulanmaz */ }
        // If loading failed, only the Id 0 entry is in the list, so this selects "no filter".
        cb.SelectedIndex = 0;
    }

    private MutabakatKriter KriterOku()
    {
        // With nothing selected, the type falls back to 0, which means both account types.
        var tip = (_tip.SelectedItem as Secim)?.Id ?? 0;
        // Turkish culture uses a comma for decimals, so "1.250,50" parses to 1250.50; text that
        // does not parse leaves min at 0, and Math.Abs turns "-500" into 500.
        decimal.TryParse(_minBakiye.Text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out var min);
        return new MutabakatKriter(
            _t1.Value.Date, _t2.Value.Date,
            tip == 0 ? [120, 320] : [tip],
            _sifir.Checked, Math.Abs(min),
            (_grup1.SelectedItem as Secim)?.Id is > 0 and var g1 ? g1 : null,
            (_grup2.SelectedItem as Secim)?.Id is > 0 and var g2 ? g2 : null,
            _epostali.Checked);
    }

    private void Hesapla()
    {
        // Stops before any service call if the end date is earlier than the start date.
        if (_t2.Value.Date < _t1.Value.Date) { Uyar("Bitiş tarihi başlangıçtan önce olamaz.", _t2); return; }
        try
        {
            UseWaitCursor = true;
            _kriter = KriterOku();
            _sonuc = MutabakatServis.Hesapla(_kriter);

            // Each row starts ticked (true in the first cell), so a fresh list has every candidate
            // selected.
            _grid.Rows.Clear();
            foreach (var d in _sonuc)
            {
                var r = _grid.Rows.Add(true, d.Kodu, d.Aciklama, d.Unvani, d.Email,
                    MutabakatRapor.Tutar(d.Devir), MutabakatRapor.Tutar(d.DonemBorc),
                    MutabakatRapor.Tutar(d.DonemAlacak), MutabakatRapor.Tutar(d.MutlakBakiye), d.BakiyeYon);
                // The summary and Kaydet read the record back from Tag, not from the formatted
                // cell text.
                _grid.Rows[r].Tag = d;
                // Marks the e-mail cell when MailServis.Adresler finds no address in it.
                if (MailServis.Adresler(d.Email).Count == 0)
                    _grid.Rows[r].Cells["email"].Style.BackColor = System.Drawing.Color.FromArgb(254, 243, 199); // sarı: uyarı
            }
            OzetYaz();
            DurumYaz(_sonuc.Count == 0 ? "Kriterlere uyan cari bulunamadı."
                : "Sarı e-posta hücresi: adresi olmayan cari (PDF yazdırılabilir, mail gönderilemez).");
        }
        catch (Exception ex) { Uyar("Hesaplanamadı: " + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// A row gets its Tag in Hesapla only after Rows.Add has filled it, and the summary may run
    /// from CellValueChanged during that Add (Mono raises it there), so rows without a Tag yet are
    /// skipped.
    /// </summary>
    private IEnumerable<MutabakatDetay> Isaretliler() =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells["sec"].Value is true)
            .Select(r => r.Tag).OfType<MutabakatDetay>();

    private void SecimYap(bool sec)
    {
        // The summary is refreshed once more after every row has been set, whatever per-cell
        // events fired along the way.
        foreach (DataGridViewRow r in _grid.Rows) r.Cells["sec"].Value = sec;
        OzetYaz();
    }

    private void OzetYaz()
    {
        var secili = Isaretliler().ToList();
        // Debit total adds the positive balances; credit total negates the sum of the negative
        // ones. For example, ticked balances 100, -40 and -60 show debit 100 and credit 100.
        _ozet.Text = $"{secili.Count} / {_sonuc.Count} cari seçili · {secili.Count(d => MailServis.Adresler(d.Email).Count > 0)} e-postalı · " +
            $"Borç bakiye {MutabakatRapor.Tutar(secili.Where(d => d.Bakiye > 0).Sum(d => d.Bakiye))} · " +
            $"Alacak bakiye {MutabakatRapor.Tutar(-secili.Where(d => d.Bakiye < 0).Sum(d => d.Bakiye))}";
    }

    protected override bool Kaydet()
    {
        // Saving needs a list computed by Hesapla; an empty result also blocks saving.
        if (_kriter is null || _sonuc.Count == 0)
        { Uyar("Önce \"Hesapla\" ile listeyi oluşturun.", _hesapla); return false; }

        // Only the dates and account types are compared with _kriter, and SequenceEqual is
        // order-sensitive; KriterOku always builds [120, 320] in the same order, so the both-types
        // choice still matches.
        var k = KriterOku();
        if (k.Tarih1 != _kriter.Tarih1 || k.Tarih2 != _kriter.Tarih2 ||
            !k.HesapTipleri.SequenceEqual(_kriter.HesapTipleri))
        { Uyar("Dönem ya da hesap tipi değişti — önce yeniden \"Hesapla\"ya basın.", _hesapla); return false; }

        // A record counts only when its box is ticked and its row already has a Tag.
        var secili = Isaretliler().ToList();
        if (secili.Count == 0) { Uyar("En az bir cari seçin."); return false; }

        // The label starts with the selected account-type text, or an empty string if nothing is
        // selected.
        var etiket = new List<string> { (_tip.SelectedItem as Secim)?.Ad ?? "" };
        // The other label parts are added according to _kriter, the criteria behind the listed
        // rows.
        if (_kriter.HesapGrupId1 is > 0) etiket.Add("Grup1: " + _grup1.Text);
        if (_kriter.HesapGrupId2 is > 0) etiket.Add("Grup2: " + _grup2.Text);
        if (_kriter.MinBakiye > 0) etiket.Add("Min: " + MutabakatRapor.Tutar(_kriter.MinBakiye));
        if (_kriter.SifirDahil) etiket.Add("Sıfır dahil");
        if (_kriter.YalnizEpostali) etiket.Add("E-postalı");

        try
        {
            // Label parts are joined with " · ", for example "Alıcılar (120) · Sıfır dahil ·
            // E-postalı".
            YeniId = MutabakatServis.Kaydet(_kriter, string.Join(" · ", etiket), _aciklama.Text, secili);
            return true;
        }
        catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message); return false; }
    }

    /// <summary>
    /// Adds a read-only text column. FillWeight sets its width relative to the other columns, and
    /// sag right-aligns the amount columns.
    /// </summary>
    private void Kolon(string ad, string bas, int w, bool sag = false) =>
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ad, HeaderText = bas, FillWeight = w, ReadOnly = true,
            DefaultCellStyle = { Alignment = sag ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft },
        });

    /// <summary>
    /// Item for the combo boxes: Id is what KriterOku reads, and the ToString override makes the
    /// combo show Ad.
    /// </summary>
    private sealed record Secim(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
