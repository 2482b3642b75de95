/*
 * Two restaurant report screens built on BaseGruplamaliRaporForm: a per-group sales report and an
 * open-account report broken down by account and product. Each form declares its columns in
 * KolonlariKur and returns matching row values from SatirDegerleri. Getir passes the current
 * filter state to RestoranRaporServis: the two date pickers, the selected type option, the
 * department (first form only) and the base's search text. UstFiltreBar builds the filter bar and
 * fills the combo boxes. Its buttons reload through Yenile, either directly or after Aralik has
 * set a date range. Negative profit cells use the danger colour, and the summary line totals the
 * rows it is handed.
 */
using Syncfusion.WinForms.DataGrid.Events;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Restoran Grup Satış Raporu.</summary>
public sealed class RestoranGrupSatisRaporForm : BaseGruplamaliRaporForm<RestoranGrupSatisSatir>
{
    /// <summary>
    /// Start and end dates for the report query; the constructor defaults them to the first day of
    /// the current month and today.
    /// </summary>
    private readonly DateTimePicker _t1, _t2;
    private readonly ComboBox _tur, _dep;
    /// <summary>
    /// Lists departments in the same order as the _dep items that follow the leading "Tümü" entry,
    /// so combo index i maps to _departmanlar[i - 1]; it stays empty until UstFiltreBar loads it.
    /// </summary>
    private List<DepartmanTanim> _departmanlar;

    protected override string EkranBaslik => "Grup Satış Raporu";
    protected override bool GrupToplamVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Grup ara…";

    /// <summary>
    /// The eleven values returned by SatirDegerleri follow the same order as these eleven columns.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("GRUP", "Grup", 20, DataGridViewContentAlignment.MiddleLeft);
        // "0.###" shows up to three decimals and drops trailing zeros, so 2.500 appears as 2.5;
        // "N2" gives group separators and two decimals.
        Kol("SATISADET", "Satış Adet", 10, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("SATISTUTAR", "Satış Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ACIKADET", "Açık Hesap Adet", 10, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("ACIKTUTAR", "Açık Hesap Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("IKRAMADET", "İkram Adet", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("IKRAMTUTAR", "İkram Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ZAYIADET", "Zayi Adet", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("ZAYITUTAR", "Zayi Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALIYET", "Toplam Maliyet", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("KAR", "Kâr", 11, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    /// <summary>
    /// Department id 0 stands for every department, because SeciliDepId returns 0 when "Tümü" is
    /// selected.
    /// </summary>
    protected override IEnumerable<RestoranGrupSatisSatir> Getir(GridSorgu sorgu) =>
        RestoranRaporServis.GrupSatisRapor(_t1.Value, _t2.Value, SeciliTur(), SeciliDepId(), sorgu.Arama);

    /// <summary>
    /// Math.Max turns an unselected combo (SelectedIndex -1) into the first option, so indexing
    /// Liste cannot go below zero.
    /// </summary>
    private string SeciliTur() => RestoranRaporTurSecenekleri.Liste[Math.Max(0, _tur.SelectedIndex)].Deger;

    /// <summary>
    /// Index 0 is "Tümü" and yields 0; index 2 yields _departmanlar[1].Id, offset by one for the
    /// leading entry.
    /// </summary>
    private int SeciliDepId() => _dep.SelectedIndex <= 0 ? 0 : _departmanlar[_dep.SelectedIndex - 1].Id;

    protected override object[] SatirDegerleri(RestoranGrupSatisSatir k) =>
        [k.Grup, k.SatisAdet, k.SatisTutar, k.AcikAdet, k.AcikTutar,
         k.IkramAdet, k.IkramTutar, k.ZayiAdet, k.ZayiTutar, k.Maliyet, k.Kar];

    /// <summary>
    /// The check runs on the formatted cell text, so a KAR cell showing "-12,50" gets
    /// UiTema.Tehlike and every other cell keeps its default colour.
    /// </summary>
    protected override System.Drawing.Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "KAR" && metin.StartsWith('-') ? UiTema.Tehlike : null;

    /// <summary>
    /// Totals are summed over the list passed in and formatted with "N2" using the Tr provider.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<RestoranGrupSatisSatir> k) =>
        $"{k.Count} grup   ·   Satış {k.Sum(x => x.SatisTutar).ToString("N2", Tr)}   ·   " +
        $"Açık Hesap {k.Sum(x => x.AcikTutar).ToString("N2", Tr)}   ·   " +
        $"Maliyet {k.Sum(x => x.Maliyet).ToString("N2", Tr)}   ·   " +
        $"Kâr {k.Sum(x => x.Kar).ToString("N2", Tr)}";

    /// <summary>
    /// Builds one non-wrapping row of labels, pickers, combos and buttons; the combos are filled
    /// here rather than in the constructor, so they have no items until this runs.
    /// </summary>
    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };

        akis.Controls.Add(new Label
        {
            Text = "Tarih:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label
        {
            Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Margin = new Padding(0, 8, 4, 0)
        });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);

        akis.Controls.Add(new Label
        {
            Text = "Tür:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        // Labels are added in Liste order, so SelectedIndex can index Liste directly in SeciliTur.
        _tur.Items.AddRange(RestoranRaporTurSecenekleri.Liste.Select(x => (object)x.Etiket).ToArray());
        _tur.SelectedIndex = 0;
        _tur.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_tur);

        akis.Controls.Add(new Label
        {
            Text = "Departman:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        // Department names are read from RestoranTanimServis each time the bar is built, and
        // _departmanlar is replaced to keep it aligned with the new items.
        _departmanlar = RestoranTanimServis.DepartmanlarSecim();
        _dep.Items.Add("Tümü");
        _dep.Items.AddRange(_departmanlar.Select(d => (object)d.Adi).ToArray());
        _dep.SelectedIndex = 0;
        _dep.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_dep);

        // Local button factory: a is the main colour and alt an optional second colour; when alt
        // is null the text colour is set to UiTema.Metin; a click runs tik.
        void Dugme(string t, System.Drawing.Color a, System.Drawing.Color? alt, Action tik, int w)
        {
            var b = new PosButton
            {
                Text = t, Renk = a, RenkAlt = alt, Size = new System.Drawing.Size(w, 30),
                Margin = new Padding(0, 2, 6, 0),
                Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
            };
            if (alt is null)
                b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        }

        // "Getir" reloads with whatever dates and selections are currently set, without changing
        // them.
        Dugme("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
        Dugme("Bugün", UiTema.GriButon, null, () => Aralik(DateTime.Today, DateTime.Today), 76);
        // From the first day of the current month through today.
        Dugme("Bu Ay", UiTema.GriButon, null, () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
        // AddDays(-29) counts today as one of the 30 days, e.g. today the 30th gives a range
        // starting on the 1st.
        Dugme("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);

        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>
    /// Both pickers are set first and only then reloaded, so the query sees the new start and end
    /// together.
    /// </summary>
    private void Aralik(DateTime a, DateTime b) { _t1.Value = a; _t2.Value = b; Yenile(); }

    public RestoranGrupSatisRaporForm()
    {
        _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        _tur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        _dep = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        // Starts as an empty list, so the field is never null before UstFiltreBar runs;
        // SeciliDepId returns 0 in that state anyway.
        _departmanlar = new();
    }
}

/// <summary>Toplu Açık Hesap Raporu (Ürün Detay).</summary>
public sealed class RestoranAcikHesapUrunRaporForm : BaseGruplamaliRaporForm<AcikHesapUrunSatir>
{
    /// <summary>
    /// Same date and type filters as the group report, with no department filter.
    /// </summary>
    private readonly DateTimePicker _t1, _t2;
    private readonly ComboBox _tur;

    protected override string EkranBaslik => "Toplu Açık Hesap Raporu (Ürün Detay)";
    /// <summary>
    /// Unlike the group report, this form turns GrupToplamVar on, which fits the CARI grouping
    /// added in VarsayilanGruplama.
    /// </summary>
    protected override bool GrupToplamVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Cari / ürün ara…";

    protected override void KolonlariKur()
    {
        Kol("CARI", "Cari", 22, DataGridViewContentAlignment.MiddleLeft);
        // Shows the TurAdi label for the row's KartTuru, not the raw value.
        Kol("TUR", "Tür", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("URUN", "Ürün", 26, DataGridViewContentAlignment.MiddleLeft);
        Kol("ADET", "Adet", 10, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("TUTAR", "Tutar", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALIYET", "Maliyet", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("KAR", "Kâr", 12, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    /// <summary>
    /// Calls RestoranRaporServis.AcikHesapUrunRapor with the dates, the selected type and the
    /// search text; it passes no department.
    /// </summary>
    protected override IEnumerable<AcikHesapUrunSatir> Getir(GridSorgu sorgu) =>
        RestoranRaporServis.AcikHesapUrunRapor(_t1.Value, _t2.Value, SeciliTur(), sorgu.Arama);

    private string SeciliTur() => RestoranRaporTurSecenekleri.Liste[Math.Max(0, _tur.SelectedIndex)].Deger;

    /// <summary>
    /// Maps "ODENMEZ" and "PERSONEL" to their labels; any other value, null included, shows as
    /// "Satış".
    /// </summary>
    private static string TurAdi(string? deger) => deger switch
    {
        "ODENMEZ" => "Ödenmez",
        "PERSONEL" => "Personel",
        _ => "Satış"
    };

    /// <summary>
    /// The Cari cell joins code and title with an em dash, e.g. "C001 — Title", so grouping on CARI
    /// groups by this combined text.
    /// </summary>
    protected override object[] SatirDegerleri(AcikHesapUrunSatir k) =>
        [$"{k.CariKodu} — {k.CariUnvan}", TurAdi(k.KartTuru), k.UrunAdi, k.Adet, k.Tutar, k.Maliyet, k.Kar];

    protected override System.Drawing.Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "KAR" && metin.StartsWith('-') ? UiTema.Tehlike : null;

    /// <summary>
    /// The cari count uses distinct CariKodu values, e.g. five rows across two codes read "5 satır
    /// · 2 cari".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<AcikHesapUrunSatir> k) =>
        $"{k.Count} satır   ·   {k.Select(x => x.CariKodu).Distinct().Count()} cari   ·   " +
        $"Tutar {k.Sum(x => x.Tutar).ToString("N2", Tr)}   ·   " +
        $"Maliyet {k.Sum(x => x.Maliyet).ToString("N2", Tr)}   ·   " +
        $"Kâr {k.Sum(x => x.Kar).ToString("N2", Tr)}";

    /// <summary>
    /// Adds the CARI grouping only when the grid has none, so a grouping the user already set is
    /// left in place.
    /// </summary>
    protected override void VarsayilanGruplama()
    {
        if (Izgara.GroupColumnDescriptions.Count == 0)
            Izgara.GroupColumnDescriptions.Add(new Syncfusion.WinForms.DataGrid.GroupColumnDescription { ColumnName = "CARI" });
    }

    /// <summary>
    /// Same layout as the group report's bar, without the department combo.
    /// </summary>
    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };

        akis.Controls.Add(new Label
        {
            Text = "Tarih:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label
        {
            Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Margin = new Padding(0, 8, 4, 0)
        });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);

        akis.Controls.Add(new Label
        {
            Text = "Tür:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        _tur.Items.AddRange(RestoranRaporTurSecenekleri.Liste.Select(x => (object)x.Etiket).ToArray());
        _tur.SelectedIndex = 0;
        _tur.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_tur);

        void Dugme(string t, System.Drawing.Color a, System.Drawing.Color? alt, Action tik, int w)
        {
            var b = new PosButton
            {
                Text = t, Renk = a, RenkAlt = alt, Size = new System.Drawing.Size(w, 30),
                Margin = new Padding(0, 2, 6, 0),
                Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
            };
            if (alt is null)
                b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        }

        Dugme("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
        Dugme("Bugün", UiTema.GriButon, null, () => Aralik(DateTime.Today, DateTime.Today), 76);
        Dugme("Bu Ay", UiTema.GriButon, null, () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
        // As in the group report, the range covers today and the 29 days before it.
        Dugme("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);

        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>
    /// Sets both dates before reloading, so one query uses the complete new range.
    /// </summary>
    private void Aralik(DateTime a, DateTime b) { _t1.Value = a; _t2.Value = b; Yenile(); }

    /// <summary>
    /// Creates the pickers and the type combo that Getir and UstFiltreBar use; the dates default to
    /// the start of the current month through today.
    /// </summary>
    public RestoranAcikHesapUrunRaporForm()
    {
        _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        _tur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    }
}
