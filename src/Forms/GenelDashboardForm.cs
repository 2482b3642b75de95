/*
 * Shows one dashboard of pitch bookings, market sales and restaurant sales for a chosen date
 * range, with KPI cards and charts. The constructor reads the firm's active modules once; those
 * flags decide which sections Govde lays out and which services Yenile queries. The date pickers
 * and the preset buttons all lead to Yenile. Yenile reads each source in its own try/catch, fills
 * that section's cards and charts, and then adds the three amounts into the grand-total row and
 * the module ring. Escape closes the form.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.HaliSaha;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Genel Dashboard — Market + Restoran + Halı Saha tek ekranda.
/// Üstte seçilen tarih aralığı (varsayılan bugün). Her bölüm kendi KPI'ları + grafikleri.
/// Sıfır yeni SQL: Halı Saha HaliSahaServis.OzetGetir, Market RaporServis.SatisOzet, Restoran RestoranRaporServis.Ozet.
/// </summary>
public sealed class GenelDashboardForm : Form
{
    /// <summary>
    /// Used for every number shown, so amounts print with Turkish separators, e.g. 1234.5 as
    /// "1.234,50" under N2.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    // ---- Renkler ----
    private static readonly Color[] Palet =
    {
        Color.FromArgb(14, 165, 233),   // sky
        Color.FromArgb(16, 185, 129),   // emerald
        Color.FromArgb(245, 158, 11),   // amber
        Color.FromArgb(139, 92, 246),   // violet
        Color.FromArgb(239, 68, 68),    // red
        Color.FromArgb(20, 184, 166),   // teal
        Color.FromArgb(236, 72, 153),   // pembe
        Color.FromArgb(99, 102, 241),   // indigo
        Color.FromArgb(132, 204, 22),   // lime
        Color.FromArgb(249, 115, 22),   // turuncu
    };

    /// <summary>
    /// Fixed section colours: pitch, occupancy, market and restaurant. They tint the section
    /// headers, the cards and the module ring.
    /// </summary>
    private static readonly Color RenkSaha = Color.FromArgb(8, 145, 178);
    private static readonly Color RenkDoluluk = Color.FromArgb(79, 70, 229);
    private static readonly Color RenkMarket = Color.FromArgb(22, 163, 74);
    private static readonly Color RenkRestoran = Color.FromArgb(219, 39, 119);
    /// <summary>
    /// Payment colours reuse palette entries, so cash, card and open account look the same in the
    /// market and restaurant charts.
    /// </summary>
    private static readonly Color RenkNakit = Palet[1];
    private static readonly Color RenkKart = Palet[0];
    private static readonly Color RenkAcik = Palet[2];

    // ---- Üst bar ----
    private readonly DateTimePicker _bas = new()
    {
        Format = DateTimePickerFormat.Short,
        Width = 130,
        Font = new Font("Segoe UI", 10f),
    };
    /// <summary>
    /// End of the range. A change to either picker raises ValueChanged and triggers a full refresh.
    /// Each preset button sets both pickers and then calls Yenile itself, so one click can refresh
    /// up to three times.
    /// </summary>
    private readonly DateTimePicker _bit = new()
    {
        Format = DateTimePickerFormat.Short,
        Width = 130,
        Font = new Font("Segoe UI", 10f),
    };
    /// <summary>
    /// Set only in the constructor and never changed. A change to the firm's modules shows up only
    /// when the form is opened again.
    /// </summary>
    private readonly bool _marketVar;
    private readonly bool _restoranVar;

    // ---- KPI'lar ----
    private readonly KpiKart _kGenel = new("Genel Toplam Ciro", UiTema.Basari);
    /// <summary>
    /// Grand-total row. The market and restaurant cards are laid out only when their module is
    /// active, but Yenile sets their values in every case.
    /// </summary>
    private readonly KpiKart _kGSaha = new("Halı Saha Cirosu", RenkSaha);
    private readonly KpiKart _kGMarket = new("Market Cirosu", RenkMarket);
    private readonly KpiKart _kGRestoran = new("Restoran Cirosu", RenkRestoran);

    /// <summary>
    /// Pitch section cards, filled from the pitch summary.
    /// </summary>
    private readonly KpiKart _kDoluluk = new("Doluluk", RenkDoluluk);
    private readonly KpiKart _kRez = new("Rezervasyon", UiTema.Vurgu);
    private readonly KpiKart _kSahaGelir = new("Saha Geliri", RenkSaha);
    private readonly KpiKart _kEkstra = new("Ekstra (Büfe)", Palet[2]);
    private readonly KpiKart _kSahaAcik = new("Açık Tutar", Palet[4]);

    /// <summary>
    /// Market section cards. _kMNet shows the full net, before the pitch income is taken out for
    /// the grand total.
    /// </summary>
    private readonly KpiKart _kMNet = new("Net Ciro", RenkMarket);
    private readonly KpiKart _kMFis = new("Fiş Adedi", UiTema.Vurgu);
    private readonly KpiKart _kMOrt = new("Ortalama Fiş", Palet[3]);
    private readonly KpiKart _kMNakit = new("Nakit", RenkNakit);
    private readonly KpiKart _kMKart = new("Kredi Kartı", RenkKart);
    private readonly KpiKart _kMAcik = new("Açık Hesap", RenkAcik);

    /// <summary>
    /// Restaurant section cards, filled from the restaurant summary.
    /// </summary>
    private readonly KpiKart _kRCiro = new("Ciro", RenkRestoran);
    private readonly KpiKart _kRAdisyon = new("Adisyon", UiTema.Vurgu);
    private readonly KpiKart _kROrt = new("Ort. Sepet", Palet[3]);
    private readonly KpiKart _kRNakit = new("Nakit", RenkNakit);
    private readonly KpiKart _kRKart = new("Kredi Kartı", RenkKart);
    private readonly KpiKart _kRAcik = new("Açık Hesap", RenkAcik);

    // ---- Grafikler ----
    private readonly HalkaGrafik _modulHalka = new();

    /// <summary>
    /// Pitch charts: per-pitch occupancy bars, the per-pitch income ring and the daily income bars.
    /// </summary>
    private readonly YatayBarGrafik _sahaDoluluk = new();
    private readonly HalkaGrafik _sahaGelirHalka = new();
    private readonly GunBarGrafik _sahaGunluk = new();

    /// <summary>
    /// Market charts: the payment ring, 24 hourly columns and the daily bars.
    /// </summary>
    private readonly HalkaGrafik _mOdeme = new();
    private readonly SutunGrafik _mSaat = new();
    private readonly GunBarGrafik _mGunluk = new();

    /// <summary>
    /// Restaurant charts, built the same way as the market ones from the restaurant summary.
    /// </summary>
    private readonly HalkaGrafik _rOdeme = new();
    private readonly SutunGrafik _rSaat = new();
    private readonly GunBarGrafik _rGunluk = new();

    public GenelDashboardForm()
    {
        // Module names are mapped to catalogue IDs by Var and checked against this set. These
        // flags must exist before Govde runs, because Govde reads them to build the rows.
        HashSet<int> ekran = KullaniciServis.AktifFirmaModulleri();
        _marketVar = Var(ekran, "Satış");
        _restoranVar = Var(ekran, "Restoran POS");

        Text = "CyvoDor — Genel Dashboard";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new System.Drawing.Size(880, 680);
        Size = new System.Drawing.Size(1100, 800);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;

        // Both pickers are set here, before the ValueChanged handlers are attached, so
        // construction itself never triggers a query.
        _bas.Value = DateTime.Today;
        _bit.Value = DateTime.Today;

        // The fill body is added first and the top bars after it. WinForms docks the last-added
        // control first, so the title bar sits at the very top, the range bar below it, and the
        // body takes the rest.
        Controls.Add(Govde());
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Genel Dashboard — Market + Restoran + Halı Saha", 48));

        _bas.ValueChanged += (_, _) => Yenile();
        _bit.ValueChanged += (_, _) => Yenile();
        // The first data read happens on Load, after the layout exists.
        Load += (_, _) => Yenile();
    }

    // ================= Üst bar =================

    private Control UstBar()
    {
        Panel bar = new()
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 10, 12, 10),
        };

        FlowLayoutPanel satir = new()
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = UiTema.Panel,
        };

        // Local factory for the grey preset buttons, all the same height. Each button gets its own
        // click handler.
        PosButton Hazir(string t, int w, EventHandler tik)
        {
            PosButton b = new()
            {
                Text = t,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new System.Drawing.Size(w, 34),
                Margin = new Padding(0, 0, 6, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            b.Click += tik;
            return b;
        }

        satir.Controls.Add(Hazir("Bugün", 70, (_, _) =>
        {
            _bas.Value = DateTime.Today;
            _bit.Value = DateTime.Today;
            Yenile();
        }));
        satir.Controls.Add(Hazir("Bu Hafta", 84, (_, _) =>
        {
            DateTime b = DateTime.Today;
            // DayOfWeek counts Sunday as 0, so this gives the number of days since Monday. Sunday
            // gives (0+6)%7=6, so six days back; Wednesday gives (3+6)%7=2.
            int pazIdx = ((int)b.DayOfWeek + 6) % 7;
            _bas.Value = b.AddDays(-pazIdx);
            _bit.Value = b;
            Yenile();
        }));
        satir.Controls.Add(Hazir("Bu Ay", 70, (_, _) =>
        {
            // First day of the current month up to today.
            _bas.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _bit.Value = DateTime.Today;
            Yenile();
        }));
        satir.Controls.Add(Hazir("Son 7 Gün", 90, (_, _) =>
        {
            // Going back six days plus today gives seven days in all.
            _bas.Value = DateTime.Today.AddDays(-6);
            _bit.Value = DateTime.Today;
            Yenile();
        }));
        satir.Controls.Add(Hazir("Son 30 Gün", 96, (_, _) =>
        {
            // Going back 29 days plus today gives thirty days in all.
            _bas.Value = DateTime.Today.AddDays(-29);
            _bit.Value = DateTime.Today;
            Yenile();
        }));

        Label lbl = new()
        {
            Text = "Aralık:",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Margin = new Padding(10, 8, 4, 0),
        };
        satir.Controls.Add(lbl);
        // The pickers get a top margin of 3 against the labels' 8, which lines up the taller
        // pickers with the label text in the flow row.
        _bas.Margin = new Padding(0, 3, 6, 0);
        satir.Controls.Add(_bas);
        Label t = new()
        {
            Text = "—",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Margin = new Padding(0, 8, 6, 0),
        };
        satir.Controls.Add(t);
        _bit.Margin = new Padding(0, 3, 0, 0);
        satir.Controls.Add(_bit);

        bar.Controls.Add(satir);
        return bar;
    }

    // ================= Gövde (bölümler) =================

    private Panel Govde()
    {
        // The scroll container. The table inside grows to its full height, and this panel scrolls
        // when that height passes the window.
        Panel scroll = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = UiTema.Arkaplan,
        };

        // Each entry pairs a row control with its fixed pixel height, which becomes an absolute
        // RowStyle below.
        List<(Control c, int h)> satirlar = new();

        // Genel özet (her zaman)
        List<Control> genelKpi = new() { _kGenel, _kGSaha };
        if (_marketVar) genelKpi.Add(_kGMarket);
        if (_restoranVar) genelKpi.Add(_kGRestoran);
        // The general KPI row is always present. Its card count changes with the active modules:
        // two to four cards.
        satirlar.Add((GrafikOrtak.KpiSatir(12, genelKpi.ToArray()), 104));

        // Halı Saha
        satirlar.Add((BolumBaslik("HALI SAHA", RenkSaha), 40));
        satirlar.Add((GrafikOrtak.KpiSatir(12,
            _kDoluluk, _kRez, _kSahaGelir, _kEkstra, _kSahaAcik), 104));
        satirlar.Add((GrafikOrtak.IkiliSatir(
                GrafikOrtak.Kutu("Saha Bazlı Doluluk (%)", _sahaDoluluk),
                GrafikOrtak.Kutu("Gelir Dağılımı (Saha Bazlı)", _sahaGelirHalka)),
            292));
        satirlar.Add((GrafikOrtak.IkiliSatir(
                GrafikOrtak.Kutu("Günlük Halı Saha Geliri — Seçilen Aralık", _sahaGunluk),
                GrafikOrtak.Kutu("Modül Bazlı Ciro Dağılımı", _modulHalka)),
            292));

        // Market rows are built only when the sales module is active. The same flag skips the
        // market query in Yenile.
        if (_marketVar)
        {
            satirlar.Add((BolumBaslik("MARKET", RenkMarket), 40));
            satirlar.Add((GrafikOrtak.KpiSatir(12,
                _kMNet, _kMFis, _kMOrt, _kMNakit, _kMKart, _kMAcik), 104));
            satirlar.Add((GrafikOrtak.IkiliSatir(
                    GrafikOrtak.Kutu("Ödeme Dağılımı", _mOdeme),
                    GrafikOrtak.Kutu("Saatlere Göre Satış Yoğunluğu", _mSaat)),
                292));
            satirlar.Add((TamSatir(GrafikOrtak.Kutu("Günlük Market Cirosu — Seçilen Aralık", _mGunluk)), 236));
        }

        // Restaurant rows follow the same rule as the market rows, keyed on the restaurant module
        // flag.
        if (_restoranVar)
        {
            satirlar.Add((BolumBaslik("RESTORAN", RenkRestoran), 40));
            satirlar.Add((GrafikOrtak.KpiSatir(12,
                _kRCiro, _kRAdisyon, _kROrt, _kRNakit, _kRKart, _kRAcik), 104));
            satirlar.Add((GrafikOrtak.IkiliSatir(
                    GrafikOrtak.Kutu("Ödeme Dağılımı", _rOdeme),
                    GrafikOrtak.Kutu("Saatlere Göre Satış Yoğunluğu", _rSaat)),
                292));
            satirlar.Add((TamSatir(GrafikOrtak.Kutu("Günlük Restoran Cirosu — Seçilen Aralık", _rGunluk)), 236));
        }

        // RowCount is fixed to the collected rows and GrowStyle is FixedSize, so adding more
        // controls than rows would throw. AutoSize with GrowAndShrink makes the table exactly as
        // tall as its rows.
        TableLayoutPanel govde = new()
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = satirlar.Count,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        };
        govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < satirlar.Count; i++)
        {
            // Heights are absolute. With all modules active the rows add up to 104 + 728 + 672 +
            // 672 = 2176 px, plus 26 px of vertical padding.
            govde.RowStyles.Add(new RowStyle(SizeType.Absolute, satirlar[i].h));
            govde.Controls.Add(satirlar[i].c, 0, i);
        }

        scroll.Controls.Add(govde);
        return scroll;
    }

    /// <summary>
    /// Fills the single column so the box spans the full width. It adds a 12 px bottom gap like the
    /// other rows.
    /// </summary>
    private static Control TamSatir(Control kutu)
    {
        kutu.Dock = DockStyle.Fill;
        kutu.Margin = new Padding(0, 0, 0, 12);
        return kutu;
    }

    /// <summary>Renkli soldan vurgulu bölüm başlığı.</summary>
    private static Control BolumBaslik(string baslik, Color renk)
    {
        // The stripe is added after the label, so it docks first on the left and takes 6 px. The
        // label fills the rest.
        Panel sar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Arkaplan,
            Margin = new Padding(0, 4, 0, 6),
        };
        Panel serit = new()
        {
            Dock = DockStyle.Left,
            Width = 6,
            BackColor = renk,
            Margin = Padding.Empty,
        };
        Label lbl = new()
        {
            Text = baslik,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            ForeColor = renk,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Padding = new Padding(10, 0, 0, 0),
        };
        sar.Controls.Add(lbl);
        sar.Controls.Add(serit);
        return sar;
    }

    // ================= Veri yenileme =================

    private void Yenile()
    {
        // An end date before the start is snapped to the start. That assignment raises
        // ValueChanged, so a nested refresh runs with the corrected range before this one goes on.
        if (_bit.Value.Date < _bas.Value.Date) _bit.Value = _bas.Value;
        DateTime bas = _bas.Value.Date;
        DateTime bit = _bit.Value.Date;

        // Each total stays 0 when its module is inactive or its read fails, so it adds nothing to
        // the grand total.
        decimal sahaTutar = 0m, marketNet = 0m, restoranCiro = 0m;

        // ===== HALI SAHA =====
        try
        {
            // Opening hours come from settings, with defaults 8 and 24. They go to the service and
            // also into the local per-pitch capacity below.
            int baslangic = Ayarlar.Tam("SahaAjandaBaslangicSaat", 8);
            int bitis = Ayarlar.Tam("SahaAjandaBitisSaat", 24);
            HaliSahaServis.HaliSahaOzet o = HaliSahaServis.OzetGetir(bas, bit, baslangic, bitis);
            sahaTutar = o.ToplamGeliri;

            // The occupancy card shows the service's overall percentage. The per-pitch bars use
            // the local calculation below.
            _kDoluluk.Ayarla("% " + o.DolulukYuzde.ToString("0.#", Tr), $"{o.Sahalar.Count} saha");
            _kRez.Ayarla($"{o.RezervasyonSayisi:N0}", $"Kapandı {o.TamamlananSayisi} · Açık {o.AcikSayisi}");
            _kSahaGelir.Ayarla(N2(o.SahaGeliri) + " ₺");
            _kEkstra.Ayarla(N2(o.EkstraGeliri) + " ₺");
            _kSahaAcik.Ayarla(N2(o.AcikTutar) + " ₺", "açık rezervasyon borcu");

            // Works out daily open hours and handles a range that passes midnight. From 8 to 24
            // gives 16, from 18 to 2 gives (2-18+24)%24=8, and equal hours give 0, which counts as
            // a full 24-hour day.
            int acilisSaat = ((bitis - baslangic) + 24) % 24;
            int acilisDk = acilisSaat == 0 ? 24 * 60 : acilisSaat * 60;
            int gunSayisi = (bit - bas).Days + 1;
            // Capacity minutes for one pitch over the range. For example, 16 h × 60 × 7 days =
            // 6720, so 3360 booked minutes show as 50.0 %.
            decimal prizMs = acilisDk * (decimal)gunSayisi;

            List<(string, decimal, Color)> ajanda = new();
            List<(string, decimal, Color)> gelirSeri = new();
            // The colour comes from the pitch's index in both lists, so a pitch keeps the same
            // colour in the bars and the ring even when pitches with zero income are left out of
            // the ring.
            for (int i = 0; i < o.Sahalar.Count; i++)
            {
                HaliSahaServis.SahaGelirOzet s = o.Sahalar[i];
                decimal pct = prizMs > 0
                    ? Math.Round((decimal)s.DoluDakika * 100m / prizMs, 1) : 0;
                ajanda.Add((s.SahaAdi, pct, Palet[i % Palet.Length]));
                if (s.ToplamGeliri > 0)
                    gelirSeri.Add((s.SahaAdi, s.ToplamGeliri, Palet[i % Palet.Length]));
            }
            _sahaDoluluk.Ayarla(ajanda, "%", "0.#", 100m);
            _sahaGelirHalka.Ayarla(gelirSeri);
            // GunlukSeri fills days with no data with zero, so the bar chart has one bar for each
            // day in the range.
            _sahaGunluk.Ayarla(GunlukSeri(bas, bit,
                o.Trend.Select(t => (t.Tarih, t.ToplamGeliri))));
        }
        catch (Exception ex)
        {
            // If the exception comes after sahaTutar was set, that value is kept and still counts
            // in the grand total and in the market deduction.
            KpiKart[] kartlar = { _kDoluluk, _kRez, _kSahaGelir, _kEkstra, _kSahaAcik };
            foreach (var k in kartlar) k.Ayarla("okunamadı");
            _sahaDoluluk.Ayarla(new(), "₺", "N2");
            _sahaGelirHalka.Ayarla(new());
            _sahaGunluk.Ayarla(new());
            LogServis.Yaz("GENELDASHBOARD", "UYARI", "Halı Saha okunamadı: " + ex.Message);
        }

        // ===== MARKET =====
        if (_marketVar)
        {
            try
            {
                // The market read uses the same normalised dates as the pitch read.
                DashboardVerisi d = RaporServis.SatisOzet(bas, bit, false, 0, false);
                RaporOzet o = d.Ozet;
                // The pitch till closes its bookings through the same sales receipts, so the pitch income is
                // taken out of the market share; otherwise the grand total counts it twice.
                marketNet = Math.Max(0m, o.Net - sahaTutar);
                // The card keeps the undeducted net. With a net of 10,000 and pitch income of
                // 3,000, this card shows 10,000 while the grand-total market card shows 7,000.
                // Math.Max keeps the deducted figure at 0 when pitch income is larger.
                _kMNet.Ayarla(N2(o.Net) + " ₺", "Brüt " + N2(o.Brut) + " ₺");
                _kMFis.Ayarla($"{o.FisAdedi:N0}");
                _kMOrt.Ayarla(N2(o.Ortalama) + " ₺");
                _kMNakit.Ayarla(N2(o.Nakit) + " ₺");
                _kMKart.Ayarla(N2(o.Karti) + " ₺");
                _kMAcik.Ayarla(N2(o.Acik) + " ₺");

                List<(string, decimal, Color)> od = new();
                // Only positive payment types become ring slices, so a range with no sales gives
                // an empty ring.
                if (o.Nakit > 0) od.Add(("Nakit", o.Nakit, RenkNakit));
                if (o.Karti > 0) od.Add(("Kredi Kartı", o.Karti, RenkKart));
                if (o.Acik > 0) od.Add(("Açık Hesap", o.Acik, RenkAcik));
                _mOdeme.Ayarla(od);

                // Hour rows outside 0–23 are ignored. A repeated hour overwrites the earlier value
                // instead of adding to it.
                decimal[] saatler = new decimal[24];
                foreach (SaatSatir s in d.Saatlik)
                    if (s.Saat >= 0 && s.Saat < 24) saatler[s.Saat] = s.Tutar;
                _mSaat.Ayarla(saatler);

                _mGunluk.Ayarla(GunlukSeri(bas, bit, d.Gunluk.Select(g => (g.Gun, g.Tutar))));
            }
            catch (Exception ex)
            {
                KpiKart[] kartlar = { _kMNet, _kMFis, _kMOrt, _kMNakit, _kMKart, _kMAcik };
                foreach (var k in kartlar) k.Ayarla("okunamadı");
                _mOdeme.Ayarla(new());
                _mSaat.Ayarla(new decimal[24]);
                _mGunluk.Ayarla(new());
                LogServis.Yaz("GENELDASHBOARD", "UYARI", "Market okunamadı: " + ex.Message);
            }
        }

        // ===== RESTORAN =====
        if (_restoranVar)
        {
            try
            {
                RestoranDashboardVerisi d = RestoranRaporServis.Ozet(bas, bit);
                RestoranOzet o = d.Ozet;
                restoranCiro = o.ToplamCiro;
                _kRCiro.Ayarla(N2(o.ToplamCiro) + " ₺");
                _kRAdisyon.Ayarla($"{o.AdisyonSayisi:N0}");
                _kROrt.Ayarla(N2(o.OrtSepet) + " ₺");
                _kRNakit.Ayarla(N2(o.Nakit) + " ₺");
                _kRKart.Ayarla(N2(o.Kart) + " ₺");
                _kRAcik.Ayarla(N2(o.Acik) + " ₺");

                List<(string, decimal, Color)> od = new();
                // Slice colours follow each payment row's position in d.Odeme, not its type name.
                // Rows at zero or below are skipped but still use up a palette index.
                for (int i = 0; i < d.Odeme.Count; i++)
                    if (d.Odeme[i].Tutar > 0)
                        od.Add((d.Odeme[i].Tur, d.Odeme[i].Tutar, Palet[i % Palet.Length]));
                _rOdeme.Ayarla(od);

                decimal[] saatler = new decimal[24];
                foreach (RestoranSaatSatir s in d.Saatlik)
                    if (s.Saat >= 0 && s.Saat < 24) saatler[s.Saat] = s.Tutar;
                _rSaat.Ayarla(saatler);

                _rGunluk.Ayarla(GunlukSeri(bas, bit, d.Gunluk.Select(g => (g.Gun, g.Tutar))));
            }
            catch (Exception ex)
            {
                KpiKart[] kartlar = { _kRCiro, _kRAdisyon, _kROrt, _kRNakit, _kRKart, _kRAcik };
                foreach (var k in kartlar) k.Ayarla("okunamadı");
                _rOdeme.Ayarla(new());
                _rSaat.Ayarla(new decimal[24]);
                _rGunluk.Ayarla(new());
                LogServis.Yaz("GENELDASHBOARD", "UYARI", "Restoran okunamadı: " + ex.Message);
            }
        }

        // ===== GENEL TOPLAM =====
        decimal toplam = sahaTutar + marketNet + restoranCiro;
        // The subtitle repeats the range in day.month.year form.
        _kGenel.Ayarla(N2(toplam) + " ₺", $"{bas:dd.MM.yyyy} — {bit:dd.MM.yyyy}");
        _kGSaha.Ayarla(N2(sahaTutar) + " ₺", Pay(sahaTutar, toplam));
        _kGMarket.Ayarla(N2(marketNet) + " ₺", Pay(marketNet, toplam));
        _kGRestoran.Ayarla(N2(restoranCiro) + " ₺", Pay(restoranCiro, toplam));

        // Only modules with a positive amount appear in the ring. If all three are zero the ring
        // gets an empty list.
        List<(string, decimal, Color)> moduller = new();
        if (sahaTutar > 0) moduller.Add(("Halı Saha", sahaTutar, RenkSaha));
        if (marketNet > 0) moduller.Add(("Market", marketNet, RenkMarket));
        if (restoranCiro > 0) moduller.Add(("Restoran", restoranCiro, RenkRestoran));
        _modulHalka.Ayarla(moduller);
    }

    // ================= Yardımcılar =================

    /// <summary>Aralıktaki her gün için seri (boş günler 0) — 370 günü geçerse veridekiler.</summary>
    private static List<(DateTime, decimal)> GunlukSeri(DateTime bas, DateTime bit,
        IEnumerable<(DateTime, decimal)> veri)
    {
        List<(DateTime, decimal)> cikti = new();
        // Counts days inclusively: a range from the 1st to the 3rd gives 3.
        int araStr = (bit - bas).Days + 1;
        // For 1 to 370 days, values are summed per calendar day and one point is emitted for each
        // day. Data from the 1st (100 and 50) and the 3rd (20) become (1st,150), (2nd,0),
        // (3rd,20). Dates outside the range are dropped.
        if (araStr > 0 && araStr <= 370)
        {
            Dictionary<DateTime, decimal> map = new();
            foreach ((DateTime tarih, decimal tutar) in veri)
            {
                DateTime gun = tarih.Date;
                map[gun] = map.TryGetValue(gun, out decimal e) ? e + tutar : tutar;
            }
            // The loop keys on bas itself, so matches depend on callers passing midnight dates.
            // Every caller passes .Date values.
            for (DateTime d = bas; d <= bit; d = d.AddDays(1))
                cikti.Add((d, map.TryGetValue(d, out decimal v) ? v : 0m));
        }
        else
        {
            // For longer ranges the data goes through unchanged: no summing, no zero filling, and
            // in the order received.
            foreach ((DateTime tarih, decimal tutar) in veri) cikti.Add((tarih, tutar));
        }
        return cikti;
    }

    /// <summary>
    /// Gives the share as a suffix, e.g. 2500 of 10000 gives "toplamın % 25'i". A total of zero or
    /// less gives an empty subtitle.
    /// </summary>
    private static string Pay(decimal parca, decimal toplam) =>
        toplam > 0 ? "toplamın % " + (parca * 100m / toplam).ToString("0.#", Tr) + "'i" : "";

    private static string N2(decimal d) => d.ToString("N2", Tr);

    private static bool Var(HashSet<int> ekranId, string ad)
    {
        (int Id, string Ad) = AnaModulKatalogu.Moduller.First(m => m.Item2 == ad);
        return ekranId.Contains(Id);
    }

    // ================= Klavye =================

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees Escape whichever control has focus. Returning true marks the key as
        // handled.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
