/*
 * Shows a rent-a-car management report for a chosen date range on one maximized Windows Forms
 * screen. The constructor builds a header, a single-row filter bar and a scrollable body, then
 * runs Getir once the form loads. Getir checks the range and asks RentCarRaporServis for a
 * summary, daily revenue, per-vehicle profit, overdue rentals, upcoming returns and daily
 * occupancy, then fills the KPI cards, charts and grids with them. The preset buttons set both
 * pickers and rerun Getir. Pdf draws the body layout _duzen to a bitmap and prints it scaled onto
 * one landscape page, and falls back to a preview when saving reports failure.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// RENT A CAR RAPORLAMA — tek ekran, tarih aralığı odaklı yönetim raporu.
/// RentCarRaporServis'teki hazır sorgular üzerine kurulu; PDF çıktısı "PDF"
/// düğmesiyle (Microsoft Print to PDF) alınır. Mantık burada YOK — sadece sunum.
/// </summary>
public sealed class RentCarRaporForm : Form
{
    // Filtre — varsayılan: son 30 gün.
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    /// <summary>
    /// The two pickers are the only filter state: Getir, the preset buttons and Pdf (file name and
    /// page title) all read them.
    /// </summary>
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    /// <summary>
    /// Status label shared by Getir and the range check; it shows progress, the result summary or
    /// an error text.
    /// </summary>
    private readonly Label _durum = new();

    // KPI'lar
    private readonly KpiKart _kToplam = new("Toplam Kiralama", UiTema.Metin);
    private readonly KpiKart _kAktif = new("Aktif (Kirada)", Color.FromArgb(202, 138, 4));
    private readonly KpiKart _kRezerve = new("Rezerve", Color.FromArgb(37, 99, 235));
    private readonly KpiKart _kTamam = new("Tamamlanan", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kGelir = new("Toplam Gelir", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kGider = new("Toplam Gider", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kNet = new("Net Kâr", UiTema.Vurgu);
    private readonly KpiKart _kFilo = new("Araç Durumu", Color.FromArgb(139, 92, 246));

    // Grafikler
    private readonly GunBarGrafik _gunlukGelir = new();
    private readonly YatayBarGrafik _aracKarlilik = new();

    // Listeler
    private readonly DataGridView _geciken = new();
    private readonly DataGridView _yaklasan = new();
    private readonly DataGridView _doluluk = new();

    // PDF'e aktarılacak ana içerik — grafiklerle birlikte.
    private TableLayoutPanel? _duzen;

    /// <summary>
    /// Fixed Turkish culture, so numbers and dates look the same on any machine: N2 turns 1234.5
    /// into "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public RentCarRaporForm()
    {
        Text = "CyvoDor — Rent a Car Raporlama";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        // Going back 29 days gives a 30-day range that includes today.
        _bas.Value = DateTime.Today.AddDays(-29);
        _bit.Value = DateTime.Today;

        // Added in reverse on purpose: WinForms docks the last-added control first, so Baslik
        // takes the top edge, FiltreBar sits under it and the Fill body gets what is left.
        Controls.Add(Govde());
        Controls.Add(FiltreBar());
        Controls.Add(Baslik());
        // The first report runs on Load, after the controls are built, instead of inside the
        // constructor.
        Load += (_, _) => Getir();
    }

    private Panel Baslik()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        p.Controls.Add(new Label
        {
            Text = "Rent a Car — Raporlama",
            ForeColor = Color.White,
            AutoSize = true,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            Location = new Point(16, 12),
        });
        var kapat = new PosButton
        {
            Text = "Kapat",
            Renk = Color.FromArgb(51, 65, 85),
            Size = new Size(90, 34),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        kapat.Click += (_, _) => Close();
        p.Controls.Add(kapat);
        // Keeps the close button 106 px from the right edge; the next line sets the first position
        // because Resize may not fire before the panel is first shown. At width 1040 the button
        // sits at x = 934.
        p.Resize += (_, _) => kapat.Location = new Point(p.Width - 106, 8);
        kapat.Location = new Point(p.Width - 106, 8);
        return p;
    }

    /// <summary>Tüm filtreler TEK satırda.</summary>
    private Panel FiltreBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = UiTema.Panel,
            Padding = new Padding(14, 10, 14, 10),
        };

        var satir = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = UiTema.Panel,
        };
        satir.Controls.Add(new Label
        {
            Text = "Tarih:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Margin = new Padding(0, 8, 4, 0),
        });
        _bas.Margin = new Padding(0, 4, 4, 0);
        satir.Controls.Add(_bas);
        satir.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
        _bit.Margin = new Padding(0, 4, 12, 0);
        satir.Controls.Add(_bit);

        var getir = new PosButton
        {
            Text = "Getir",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Size = new Size(120, 34),
            Margin = new Padding(0, 3, 8, 0),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        getir.Click += (_, _) => Getir();
        satir.Controls.Add(getir);

        // Each preset yields an inclusive (start, end) pair. "Son 7 gün" uses -6 because today
        // counts as the seventh day. "Bu Ay" starts on the 1st of the current month.
        foreach (var (ad, donus) in new (string, Func<(DateTime, DateTime)>)[]
        {
            ("Bugün", () => (DateTime.Today, DateTime.Today)),
            ("Bu Ay", () => (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today)),
            ("Son 7 gün", () => (DateTime.Today.AddDays(-6), DateTime.Today)),
            ("Son 30 gün", () => (DateTime.Today.AddDays(-29), DateTime.Today)),
        })
        {
            var b = new PosButton
            {
                Text = ad,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new Size(94, 34),
                Margin = new Padding(0, 3, 4, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            // A preset overwrites both pickers and reloads at once, so the grids never show a
            // range other than the one displayed.
            b.Click += (_, _) =>
            {
                var (bas, bit) = donus();
                _bas.Value = bas; _bit.Value = bit;
                Getir();
            };
            satir.Controls.Add(b);
        }

        var pdf = new PosButton
        {
            Text = "PDF",
            Renk = UiTema.Tehlike,
            RenkAlt = UiTema.TehlikeKoyu,
            Size = new Size(70, 34),
            Margin = new Padding(8, 3, 0, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        pdf.Click += (_, _) => Pdf();
        satir.Controls.Add(pdf);

        _durum.AutoSize = true;
        _durum.Margin = new Padding(14, 9, 0, 0);
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        satir.Controls.Add(_durum);

        bar.Controls.Add(satir);
        return bar;
    }

    private Panel Govde()
    {
        var sa = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        // Kept in a field because Pdf renders this exact panel. AutoSize with GrowAndShrink lets
        // its height follow the fixed rows (104+104+300+272+260 = 1040 px plus 26 px padding), so
        // the outer AutoScroll panel scrolls. FixedSize growth makes adding a sixth row fail
        // instead of growing the table.
        _duzen = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 5,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        };
        var d = _duzen;
        d.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 272));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 260));

        // Each part goes into column 0 and a fixed row: two KPI rows, the chart pair, the two
        // return lists, then occupancy.
        d.Controls.Add(GrafikOrtak.KpiSatir(12, _kToplam, _kAktif, _kRezerve, _kTamam), 0, 0);
        d.Controls.Add(GrafikOrtak.KpiSatir(12, _kGelir, _kGider, _kNet, _kFilo), 0, 1);
        d.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Günlük Gelir — Seçilen Aralık", _gunlukGelir),
            GrafikOrtak.Kutu("Araç Bazlı Net Kârlılık (ilk 15)", _aracKarlilik)), 0, 2);

        GrafikOrtak.GridBicim(_geciken);
        // Getir fills rows by position with Rows.Add, so the order of columns here must match the
        // order of values passed there.
        GrafikOrtak.Kolon(_geciken, "plaka", "Plaka", 16, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_geciken, "musteri", "Müşteri", 30, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_geciken, "tel", "Telefon", 20, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_geciken, "donus", "Dönüş Tarihi", 22, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_geciken, "gecikme", "Gecikme", 16, DataGridViewContentAlignment.MiddleRight);

        GrafikOrtak.GridBicim(_yaklasan);
        GrafikOrtak.Kolon(_yaklasan, "plaka", "Plaka", 16, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_yaklasan, "musteri", "Müşteri", 30, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_yaklasan, "tel", "Telefon", 20, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_yaklasan, "donus", "Dönüş Tarihi", 22, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_yaklasan, "kalan", "Kalan", 16, DataGridViewContentAlignment.MiddleRight);

        d.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Geciken Kiralamalar (dönüşü geçmiş, hâlâ Aktif)", _geciken),
            GrafikOrtak.Kutu("Yaklaşan Dönüşler (önümüzdeki 3 gün)", _yaklasan)), 0, 3);

        GrafikOrtak.GridBicim(_doluluk);
        GrafikOrtak.Kolon(_doluluk, "gun", "Gün", 18, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_doluluk, "kirada", "Kiradaki Araç", 20, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(_doluluk, "toplam", "Toplam Araç", 20, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(_doluluk, "musait", "Müsait Araç", 20, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(_doluluk, "doluluk", "Doluluk %", 22, DataGridViewContentAlignment.MiddleRight);

        // The occupancy box is docked Fill with no margin, so it takes the whole 260 px last row.
        var dolukKutu = GrafikOrtak.Kutu("Günlük Doluluk (Seçilen Aralık)", _doluluk);
        dolukKutu.Dock = DockStyle.Fill;
        dolukKutu.Margin = new Padding(0);
        d.Controls.Add(dolukKutu, 0, 4);

        sa.Controls.Add(d);
        return sa;
    }

    private void Getir()
    {
        // Only dates are compared, so the time part of the pickers is ignored. On error it returns
        // early and the old report stays on screen.
        if (_bit.Value.Date < _bas.Value.Date)
        {
            _durum.ForeColor = UiTema.Uyari;
            _durum.Text = "Bitiş tarihi başlangıçtan önce olamaz.";
            return;
        }
        try
        {
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "Yükleniyor…";
            // The queries below run on the UI thread, so DoEvents lets the status text and wait
            // cursor paint before the work blocks.
            Application.DoEvents();

            // .Date removes the time, so the service always gets midnight day boundaries.
            var bas = _bas.Value.Date;
            var bit = _bit.Value.Date;
            var o = RentCarRaporServis.Ozet(bas, bit);

            _kToplam.Ayarla($"{o.ToplamKiralama:N0}");
            _kAktif.Ayarla($"{o.AktifKiralama:N0}");
            _kRezerve.Ayarla($"{o.RezerveKiralama:N0}");
            _kTamam.Ayarla($"{o.TamamlananKiralama:N0}");
            _kGelir.Ayarla(N2(o.ToplamGelir) + " ₺");
            _kGider.Ayarla(N2(o.ToplamGider) + " ₺");
            _kNet.Ayarla(N2(o.NetKar) + " ₺");
            // The fleet card shows rented/total as its main value and the free count as a second
            // line, e.g. "7/20" and "Müsait: 13".
            _kFilo.Ayarla($"{o.KiradakiArac}/{o.ToplamArac}", $"Müsait: {o.MusaitArac}");

            _gunlukGelir.Ayarla(RentCarRaporServis.GunlukGelir(bas, bit)
                .Select(x => (x.gun, x.tutar)).ToList());

            // The service gets 15 as the limit. Bars with net profit of zero or more are drawn
            // green, and losses red.
            var karlilik = RentCarRaporServis.AracBazliKarlilik(bas, bit, 15);
            _aracKarlilik.Ayarla(karlilik.Select(x =>
                (x.plaka, x.net, x.net >= 0 ? Color.FromArgb(5, 150, 105) : Color.FromArgb(239, 68, 68))).ToList(),
                "₺", "N2");

            // Geciken kiralamalar
            _geciken.Rows.Clear();
            // Overdue and upcoming lists take no date range. They are measured from the current
            // moment, so they do not change with the filter.
            foreach (var g in RentCarRaporServis.GecikenKiralamalar())
            {
                // Positive for overdue rentals, because the return time is in the past; SureMetni
                // drops the sign anyway.
                var fark = DateTime.Now - g.BitTarihi;
                _geciken.Rows.Add(g.AracPlaka, g.MusteriAdi, g.MusteriTel,
                    g.BitTarihi.ToString("dd.MM.yyyy HH:mm", Tr), SureMetni(fark));
            }

            // Yaklaşan dönüşler (3 gün)
            _yaklasan.Rows.Clear();
            foreach (var y in RentCarRaporServis.YaklasanDonusler(3))
            {
                var kalan = y.BitTarihi - DateTime.Now;
                _yaklasan.Rows.Add(y.AracPlaka, y.MusteriAdi, y.MusteriTel,
                    y.BitTarihi.ToString("dd.MM.yyyy HH:mm", Tr), SureMetni(kalan));
            }

            // Günlük doluluk — seçilen aralık, gün gün
            _doluluk.Rows.Clear();
            // kirada comes back as a non-integer number and is cast to int for display and for the
            // free-car count.
            foreach (var (gun, kirada) in RentCarRaporServis.GunlukDoluluk(bas, bit))
            {
                // Clamped at zero, so 22 rented out of a 20-car fleet shows 0 free and not -2.
                var musait = Math.Max(0, o.ToplamArac - (int)kirada);
                // Example: 7 rented of 20 gives 0.35 × 100 = 35, shown as "%35". A zero fleet
                // gives 0 and avoids dividing by zero.
                var oran = o.ToplamArac > 0 ? (int)Math.Round(kirada / o.ToplamArac * 100) : 0;
                _doluluk.Rows.Add(
                    gun.ToString("dd.MM.yyyy (ddd)", Tr),
                    (int)kirada,
                    o.ToplamArac,
                    musait,
                    $"%{oran}");
            }

            _durum.ForeColor = UiTema.MetinSoluk;
            // A successful run replaces any earlier error with the range and the rental count.
            _durum.Text = $"{bas:dd.MM.yyyy} – {bit:dd.MM.yyyy}   ·   {o.ToplamKiralama:N0} kiralama";
        }
        catch (Exception ex)
        {
            // Any failing query lands here. Cards and grids filled before the failing call keep
            // their new values.
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Rapor alınamadı: " + ex.Message;
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Geciken/yaklaşan listelerinde okunurluk için: "3 gün 4 sa" / "4 sa 12 dk".</summary>
    private static string SureMetni(TimeSpan s)
    {
        // Duration makes the sign irrelevant, so overdue and remaining times format the same way.
        // 1 day 4 h 30 m gives "1 gün 4 sa" because minutes are dropped past one day. 4 h 12 m
        // gives "4 sa 12 dk".
        s = s.Duration();
        return s.TotalDays >= 1
            ? $"{(int)s.TotalDays} gün {s.Hours} sa"
            : $"{s.Hours} sa {s.Minutes} dk";
    }

    private static string N2(decimal d) => d.ToString("N2", Tr);

    /// <summary>Mevcut ekran içeriğini yatay sayfada PDF olarak kaydeder.</summary>
    private void Pdf()
    {
        // The default name puts both picker dates in yyyyMMdd form into the file name.
        using var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"RentCarRapor_{_bas.Value:yyyyMMdd}-{_bit.Value:yyyyMMdd}.pdf",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The snapshot is taken once, after the dialog closes, at the panel's full size. Rows
            // scrolled out of view are still drawn, and both print documents below share this
            // bitmap.
            using var bmp = new Bitmap(_duzen!.Width, _duzen.Height);
            _duzen.DrawToBitmap(bmp, new Rectangle(0, 0, _duzen.Width, _duzen.Height));
            // A local factory, so the preview fallback gets a new PrintDocument instead of the one
            // already passed to PdfKaydet. Both print the same page handler.
            PrintDocument Moc()
            {
                var belge = new PrintDocument
                {
                    DocumentName = "CyvoDor — Rent a Car Raporlama",
                    DefaultPageSettings = { Landscape = true },
                };
                belge.PrintPage += (_, e) =>
                {
                    var g = e.Graphics!;
                    var alan = e.MarginBounds;
                    using var baslik = new Font("Segoe UI", 12F, FontStyle.Bold);
                    g.DrawString($"Rent a Car Raporlama    {_bas.Value:dd.MM.yyyy} – {_bit.Value:dd.MM.yyyy}",
                        baslik, Brushes.Black, alan.Left, alan.Top);
                    // The image starts 6 units under the title line.
                    var fY = alan.Top + baslik.GetHeight(g) + 6;
                    // The smaller of the width and height ratios keeps the aspect ratio and fits
                    // everything on one page. Example: a margin width of 1000 against a 1200-wide
                    // bitmap gives 0.83, and 600 left against 1066 tall gives 0.56, so 0.56 is
                    // used.
                    var oran = Math.Min((float)alan.Width / bmp.Width, (alan.Bottom - fY) / bmp.Height);
                    g.DrawImage(bmp, alan.Left, fY, bmp.Width * oran, bmp.Height * oran);
                    // Always a single page, so a tall layout is shrunk rather than split.
                    e.HasMorePages = false;
                };
                return belge;
            }
            using var belge = Moc();
            // When PdfKaydet returns false, the user is warned and the same report opens in print
            // preview instead.
            if (!EkstreRapor.PdfKaydet(belge, dlg.FileName))
            {
                Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                using var onizleme = Moc();
                RaporMotor.Onizle(this, onizleme);
                return;
            }
            // After a successful save, the user may open the file right away.
            if (Mesaj.Goster(this, "PDF kaydedildi:\n" + dlg.FileName + "\n\nDosya açılsın mı?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Errors from the bitmap, printing or opening steps are shown in a message box; the
            // form stays open.
            Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
