/*
 * Builds a trial-balance style list of account balances for a date range on top of
 * BaseGruplamaliRaporForm, which calls the overrides here for columns, rows, cell colours and the
 * summary line. Getir loads rows from CariServis.MizanListele using the chosen dates, account type
 * and carry-over flag. It then narrows them in memory by the debtor/creditor chip and the search
 * text. The filter-bar controls are fields that Getir reads on each refresh. Changing a chip or
 * the carry-over checkbox reloads at once, while date and type changes take effect only on
 * "Getir". A row can open a statement, or, for leaf accounts, a transaction entry.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Cari hesapların borç/alacak/bakiye dökümü (mizan) — BaseGruplamaliRaporForm mimarisinde.
/// Hesap tipi filtresi üst bantta.</summary>
public sealed class HesapBakiyeRaporForm : BaseGruplamaliRaporForm<HesapBakiyeSatir>
{
    /// <summary>
    /// The default range runs from January 1 of the current year to today.
    /// </summary>
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, 1, 1) };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
    private readonly ComboBox _tip = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly CheckBox _devirGoster = new()
    {
        Text = "Devri Göster", Checked = true, AutoSize = true,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
    };
    /// <summary>
    /// Assigned in UstFiltreBar and null until then, so YonSec must not run before the bar is
    /// built.
    /// </summary>
    private PosButton _tumChip = null!;
    private PosButton _borcluChip = null!;
    private PosButton _alacakliChip = null!;
    /// <summary>
    /// The debtor/creditor filter that Getir applies in memory after loading.
    /// </summary>
    private Yon _yon = Yon.Tumu;

    private enum Yon { Tumu, Borclu, Alacakli }

    protected override string EkranBaslik => "Hesap Bakiye Raporu (Mizan)";
    protected override bool GrupToplamVar => true;
    protected override bool PdfVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string? RaporDonem => $"{_t1.Value:dd.MM.yyyy} — {_t2.Value:dd.MM.yyyy}";
    protected override string AramaIpucu => "Kodu / ünvan ara…";

    // Hesap bazında ekstreye in — cari listedekiyle aynı ekstre kaynağı.
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Ekstre";
    /// <summary>Seçili uç hesaba cari işlem girişi.</summary>
    protected override IEnumerable<(string, Action<HesapBakiyeSatir>)> EkIslemler => new (string, Action<HesapBakiyeSatir>)[]
    {
        ("İşlem", Islem),
    };

    protected override void Detay(HesapBakiyeSatir k)
    {
        // Copied into a local so the statement's own carry-over toggle (devirDegisti) changes what
        // the loader lambda uses on later reloads, without touching the report's checkbox.
        var devirli = _devirGoster.Checked;
        EkstreDialog.GosterDevirli(this, "Hesap Ekstresi", k.Kodu + " — " + k.Unvan, CariListForm.EkstreKaynak(),
            (t1, t2) => CariServis.Ekstre(k.HesapId, t1, t2, devirli: devirli), null, "", null, "", null, null, null, null, 0, null,
            devirBaslangic: devirli, devirDegisti: d => devirli = d,
            toplaAlanlari: new[] { "BORC", "ALACAK", "ISLEMMIKTAR" });
    }

    // İşlem yalnız uç hesaba girilir; girişten sonra rapor yenilenir.
    private void Islem(HesapBakiyeSatir k)
    {
        // A non-leaf account cannot take entries; the user is warned and nothing opens.
        if (!k.UcHesap)
        {
            Mesaj.Goster(this, "Bu bir ana/ara hesaptır — işlem yalnız uç hesaba girilebilir.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Builds the minimal CariSatir that the entry form needs from the report row.
        var hesap = new CariSatir
        {
            HesapId = k.HesapId, Kodu = k.Kodu, Unvan = k.Unvan,
            HesapTipId = k.HesapTipId, TipAd = k.HesapTipAdi,
        };
        var islemTip = CariIslemSecDialog.Sec(this, k.Kodu + " — " + k.Unvan);
        // A value of zero or less from the type picker is treated as no choice.
        if (islemTip <= 0) { return; }
        using var f = new CariIslemForm(hesap, islemTip);
        f.ShowDialog(this);
        // The report reloads after the form closes whether or not anything was saved, so balances
        // include any new entry.
        Yenile();
    }
    protected override void KolonlariKur()
    {
        // Column keys "kalan" and "durum" are the names HucreRengi matches on. The column order
        // follows the value order returned by SatirDegerleri.
        Kol("tip", "Hesap Tipi", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("kodu", "Kodu", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan", "Ünvan", 26, DataGridViewContentAlignment.MiddleLeft);
        Kol("devir", "Devir Bakiye", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("borc", "Dönem Borç", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("alacak", "Dönem Alacak", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan", "Kalan Bakiye", 13, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("durum", "Durum", 8, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<HesapBakiyeSatir> Getir(GridSorgu sorgu)
    {
        // The "all" placeholder has Id 0, so it maps to null, meaning no type filter.
        int? tipId = _tip.SelectedItem is HesapTip t && t.Id > 0 ? t.Id : null;
        IEnumerable<HesapBakiyeSatir> kalemler = CariServis.MizanListele(_t1.Value.Date, _t2.Value.Date, tipId, _devirGoster.Checked);
        // Positive KalanBakiye counts as debtor and negative as creditor. A zero balance appears
        // only under "Tümü".
        kalemler = _yon switch
        {
            Yon.Borclu => kalemler.Where(x => x.KalanBakiye > 0),
            Yon.Alacakli => kalemler.Where(x => x.KalanBakiye < 0),
            _ => kalemler,
        };
        // Search is case-insensitive over code or title; whitespace-only text applies no filter.
        var q = sorgu.Arama.Trim();
        if (q.Length > 0)
        {
            kalemler = kalemler.Where(x => x.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                            x.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        return kalemler;
    }

    /// <summary>
    /// The status text is empty when the balance is exactly zero.
    /// </summary>
    protected override object[] SatirDegerleri(HesapBakiyeSatir k) => new object[]
    {
        k.HesapTipAdi, k.Kodu, k.Unvan, k.DevirBakiye, k.DonemBorc, k.DonemAlacak, k.KalanBakiye,
        k.KalanBakiye > 0 ? "Borçlu" : (k.KalanBakiye < 0 ? "Alacaklı" : ""),
    };

    /// <summary>
    /// A negative balance is detected from the formatted text's leading '-', so it colours red
    /// without re-parsing the number.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "kalan" when metin.StartsWith('-') => UiTema.Tehlike,
        "durum" => metin switch { "Borçlu" => UiTema.Tehlike, "Alacaklı" => UiTema.Basari, _ => null },
        _ => null,
    };

    /// <summary>
    /// For balances 100, -40 and 0, this reads 3 accounts, 1 debtor, 1 creditor, net 60.
    /// </summary>
    protected override string? OzetMetni(IReadOnlyList<HesapBakiyeSatir> liste) =>
        $"{liste.Count} hesap   ·   Borçlu {liste.Count(x => x.KalanBakiye > 0)}   ·   Alacaklı {liste.Count(x => x.KalanBakiye < 0)}   ·   " +
        $"Net Bakiye {liste.Sum(x => x.KalanBakiye).ToString("N2", Tr)}";

    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        // These local helpers append to the flow panel in call order, which is the left-to-right
        // order on screen.
        var etiket = (string t) => akis.Controls.Add(new Label
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 6, 0),
        });
        var buton = (string t, Color renk, Color? alt, Action tik, int w) =>
        {
            var b = new PosButton
            {
                Text = t, Renk = renk, RenkAlt = alt, Size = new Size(w, 30),
                Margin = new Padding(0, 2, 6, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            // A button with no second colour is treated as neutral and gets the normal text
            // colour.
            if (alt == null) { b.UstMetin = UiTema.Metin; }
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        };

        etiket("Tarih:");
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label { Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(0, 8, 4, 0) });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);

        etiket("Hesap Tipi:");
        _tip.Items.Add(new HesapTip(0, "— Tümü —"));
        // If loading the account types throws, the exception is swallowed and only the "all" item
        // remains.
        try { foreach (var t in CariServis.HesapTipleri()) { _tip.Items.Add(t); } } catch { }
        _tip.SelectedIndex = 0;
        _tip.Margin = new Padding(0, 4, 14, 0);
        _tip.Font = new Font("Segoe UI", 9.5F);
        akis.Controls.Add(_tip);

        buton("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);

        _tumChip = Chip("Tümü", true);
        _borcluChip = Chip("Borçlu", false);
        _alacakliChip = Chip("Alacaklı", false);
        _tumChip.Click += (_, _) => YonSec(Yon.Tumu);
        _borcluChip.Click += (_, _) => YonSec(Yon.Borclu);
        _alacakliChip.Click += (_, _) => YonSec(Yon.Alacakli);
        _tumChip.Margin = _borcluChip.Margin = _alacakliChip.Margin = new Padding(6, 2, 0, 0);
        akis.Controls.Add(_tumChip);
        akis.Controls.Add(_borcluChip);
        akis.Controls.Add(_alacakliChip);
        _devirGoster.ForeColor = UiTema.Metin;
        _devirGoster.Margin = new Padding(16, 7, 0, 0);
        // Unlike the dates and type, toggling carry-over reloads the report immediately.
        _devirGoster.CheckedChanged += (_, _) => Yenile();
        akis.Controls.Add(_devirGoster);

        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>
    /// Stores the filter and restyles all three chips so that only the chosen one looks selected,
    /// then reloads.
    /// </summary>
    private void YonSec(Yon yon)
    {
        _yon = yon;
        ChipStil(_tumChip, yon == Yon.Tumu);
        ChipStil(_borcluChip, yon == Yon.Borclu);
        ChipStil(_alacakliChip, yon == Yon.Alacakli);
        Yenile();
    }

    private static PosButton Chip(string metin, bool secili)
    {
        var b = new PosButton { Text = metin, Size = new Size(90, 30), Yaricap = 15, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        ChipStil(b, secili);
        return b;
    }

    /// <summary>
    /// Invalidate makes the button redraw with the new colours.
    /// </summary>
    private static void ChipStil(PosButton b, bool secili)
    {
        b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
        b.RenkAlt = secili ? UiTema.VurguKoyu : Color.FromArgb(203, 213, 225);
        b.UstMetin = secili ? Color.White : UiTema.Metin;
        b.Invalidate();
    }
}
