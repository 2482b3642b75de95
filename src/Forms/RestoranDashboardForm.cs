/*
 * Shows a restaurant sales dashboard for a chosen date range. The constructor builds the header,
 * the filter bar and a scrollable body, and the form's Load event runs the first query. Getir
 * checks the dates, calls RestoranRaporServis.Ozet and passes the result to Doldur, which fills
 * the KPI cards, the four charts and the three grids from that one result object. Both Doldur and
 * the PDF page header read the two date pickers again, so both follow whatever the pickers show at
 * that moment. Pdf renders the whole layout table to a bitmap and prints it scaled onto one
 * landscape page.
 */
using System.Drawing.Printing;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran (ayrık satış) — Dashboard. RestoranRaporServis.Ozet'ten gelen
/// veriyi; KPI kartları, halka/sütun/yatay-bar grafikler, günlük trend ve tablolarla gösterir.
/// </summary>
public sealed class RestoranDashboardForm : Form
{
    /// <summary>
    /// Formats currency in N2 through the N2 helper, so 1234.5 becomes "1.234,50" whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Ten slice and bar colours, picked by index modulo 10, so the colours repeat from the
    /// eleventh item on.
    /// </summary>
    private static readonly Color[] Palet =
    {
        Color.FromArgb(14, 165, 233), Color.FromArgb(16, 185, 129), Color.FromArgb(245, 158, 11),
        Color.FromArgb(139, 92, 246), Color.FromArgb(239, 68, 68), Color.FromArgb(20, 184, 166),
        Color.FromArgb(236, 72, 153), Color.FromArgb(99, 102, 241), Color.FromArgb(132, 204, 22),
        Color.FromArgb(249, 115, 22)
    };

    /// <summary>
    /// The start and end pickers are read directly by Getir, Doldur, the PDF file name and the
    /// printed header; they are never cached.
    /// </summary>
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    /// <summary>
    /// Status text in the filter bar. Getir switches its colour between normal, warning and danger.
    /// </summary>
    private readonly Label _durum = new();

    // KPI'lar
    private readonly KpiKart _kAdisyon = new("Adisyon Sayısı", UiTema.Metin);
    private readonly KpiKart _kNakit = new("Nakit", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kKart = new("Kredi Kartı", Color.FromArgb(37, 99, 235));
    private readonly KpiKart _kAcik = new("Açık Hesap", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kAcikMasa = new("Açık Masalar", Color.FromArgb(234, 88, 12));
    private readonly KpiKart _kCiro = new("Toplam Ciro", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kOrt = new("Ort. Hesap", UiTema.Vurgu);
    private readonly KpiKart _kOdenmezPersonel = new("Ödenmez / Personel", Color.FromArgb(100, 116, 139));
    private readonly KpiKart _kIade = new("İade", Color.FromArgb(239, 68, 68));
    private readonly KpiKart _kIkram = new("İkram Maliyeti", Color.FromArgb(139, 92, 246));
    private readonly KpiKart _kZayi = new("Zayi Maliyeti", Color.FromArgb(101, 163, 13));

    // Grafikler
    private readonly HalkaGrafik _odeme = new();
    /// <summary>
    /// The hourly chart always gets a 24-slot array from Doldur, one slot per hour of the day.
    /// </summary>
    private readonly SutunGrafik _saat = new();
    private readonly YatayBarGrafik _grup = new();
    private readonly GunBarGrafik _gunluk = new();
    private readonly DataGridView _urun = new();
    private readonly DataGridView _garson = new();
    private readonly DataGridView _iik = new();
    /// <summary>
    /// Assigned in Govde during construction. Pdf later captures it as the image to print.
    /// </summary>
    private TableLayoutPanel _duzen = null!;

    /// <summary>
    /// Both pickers start on today, so the first load on Load covers a single day.
    /// </summary>
    public RestoranDashboardForm()
    {
        Text = "CyvoDor — Restoran Dashboard";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        _bas.Value = DateTime.Today;
        _bit.Value = DateTime.Today;

        // The Fill body is added first and the two Top bars after it. Docking then gives the top
        // edge to the last-added header, puts the filter bar below it and lets the body take the
        // remaining space.
        Controls.Add(Govde());
        Controls.Add(FiltreBar());
        Controls.Add(Baslik());
        // Data is loaded on Load rather than in the constructor, so the form's layout is created
        // before the first query runs.
        Load += (_, _) => Getir();
    }

    private Panel Baslik()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        p.Controls.Add(new Label
        {
            Text = "Restoran Dashboard", ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(16, 12)
        });
        var kapat = new PosButton
        {
            Text = "Kapat", Renk = Color.FromArgb(51, 65, 85),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Size = new Size(90, 34), Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        kapat.Click += (_, _) => Close();
        p.Controls.Add(kapat);
        // Keeps the close button 16 px from the right edge: the 90 px width plus 16 px gives 106.
        // The line below places it once before the first resize.
        p.Resize += (_, _) => kapat.Location = new Point(p.Width - 106, 8);
        kapat.Location = new Point(p.Width - 106, 8);
        return p;
    }

    private Panel FiltreBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 10) };
        var satir = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        satir.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 4, 0) });
        _bas.Margin = new Padding(0, 4, 4, 0);
        satir.Controls.Add(_bas);
        satir.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
        _bit.Margin = new Padding(0, 4, 12, 0);
        satir.Controls.Add(_bit);

        var bul = new PosButton { Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(120, 34), Margin = new Padding(0, 3, 8, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        bul.Click += (_, _) => Getir();
        satir.Controls.Add(bul);

        // Each quick-range button computes its dates when clicked, so a form left open past
        // midnight still uses the current day. "Bu Hafta" starts on Monday. On a Wednesday (3) the
        // offset is -3 + 1 = -2; on a Sunday (0) it is 0 - 6 = -6.
        foreach (var (et, f) in new (string, Func<(DateTime, DateTime)>)[]
        {
            ("Bugün", () => (DateTime.Today, DateTime.Today)),
            ("Bu Hafta", () => (DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek + (DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? -6 : 1)), DateTime.Today)),
            ("Bu Ay", () => (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today)),
            ("Son 7 gün", () => (DateTime.Today.AddDays(-6), DateTime.Today)),
            ("Son 30 gün", () => (DateTime.Today.AddDays(-29), DateTime.Today))
        })
        {
            var by = new PosButton { Text = et, Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(94, 34), Margin = new Padding(0, 3, 4, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // The click handler captures this iteration's function, then sets both pickers and
            // reloads.
            var func = f;
            by.Click += (_, _) => { var (b, bit) = func(); _bas.Value = b; _bit.Value = bit; Getir(); };
            satir.Controls.Add(by);
        }
        var pdf = new PosButton { Text = "PDF", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Size = new Size(70, 34), Margin = new Padding(8, 3, 0, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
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
        // The outer panel scrolls, and the auto-sized table inside grows to the full height of its
        // rows.
        var dis = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };

        // The seven fixed-height rows sum to 1876 px, plus padding. FixedSize growth means adding
        // a control to a row beyond the seventh throws an exception instead of adding a row.
        _duzen = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 1, RowCount = 7, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14), GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        var d = _duzen;
        d.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));   // 0: KPI satır 1
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));   // 1: KPI satır 2
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 292F));  // 2: Ödeme | Saatlik
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 620F)); // 3: Grup | Ürün
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F)); // 4: Garson analizi
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F)); // 5: İade/İkram/Zayi
        d.RowStyles.Add(new RowStyle(SizeType.Absolute, 236F));   // 6: Günlük

        // KPI satırları: 6 kart / 5 kart
        d.Controls.Add(GrafikOrtak.KpiSatir(12, _kAdisyon, _kNakit, _kKart, _kAcik, _kAcikMasa, _kCiro), 0, 0);
        // The second KPI row has five cards against six in the first row.
        d.Controls.Add(GrafikOrtak.KpiSatir(12, _kOrt, _kOdenmezPersonel, _kIade, _kIkram, _kZayi), 0, 1);

        d.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Ödeme Dağılımı", _odeme),
            GrafikOrtak.Kutu("Saatlere Göre Satış Yoğunluğu", _saat)), 0, 2);

        // Column names set here must stay in step with the order of the values passed to Rows.Add
        // in Doldur. The Ürün grid expects name, count, revenue, cost and profit.
        GrafikOrtak.GridBicim(_urun);
        UrunKolon("urun", "Ürün", 34, DataGridViewContentAlignment.MiddleLeft);
        UrunKolon("adet", "Adet", 12, DataGridViewContentAlignment.MiddleRight, "N0");
        UrunKolon("ciro", "Ciro ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        UrunKolon("maliyet", "Maliyet ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        UrunKolon("kar", "Kâr ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        d.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Grup Bazlı Satış (ilk 20)", _grup),
            GrafikOrtak.Kutu("Ürün Satış ve Maliyet Analizi (ilk 50)", _urun)), 0, 3);

        GrafikOrtak.GridBicim(_garson);
        GarsonKolon("garson", "Garson", 28, DataGridViewContentAlignment.MiddleLeft);
        GarsonKolon("satis", "Satış ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        GarsonKolon("tahsilat", "Tahsilat ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        GarsonKolon("adisyon", "Adisyon Sayısı", 18, DataGridViewContentAlignment.MiddleRight, "N0");
        GarsonKolon("orthesap", "Ort. Hesap ₺", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        {
            // The three single-box rows fill their table cell with no margin, so each box takes
            // the row's full fixed height.
            var kutu = GrafikOrtak.Kutu("Garson Satış / Tahsilat / Masa Analizi", _garson);
            kutu.Dock = DockStyle.Fill;
            kutu.Margin = new Padding(0);
            d.Controls.Add(kutu, 0, 4);
        }

        GrafikOrtak.GridBicim(_iik);
        IikKolon("tur", "Tür", 16, DataGridViewContentAlignment.MiddleCenter);
        IikKolon("urun", "Ürün", 40, DataGridViewContentAlignment.MiddleLeft);
        IikKolon("adet", "Adet", 16, DataGridViewContentAlignment.MiddleRight, "N2");
        IikKolon("deger", "Tutar / Maliyet ₺", 28, DataGridViewContentAlignment.MiddleRight, "N2");
        {
            var kutu = GrafikOrtak.Kutu("İade / İkram / Zayi Ürün Analizi", _iik);
            kutu.Dock = DockStyle.Fill;
            kutu.Margin = new Padding(0);
            d.Controls.Add(kutu, 0, 5);
        }

        {
            var kutu = GrafikOrtak.Kutu("Günlük Satış (Ciro) — Seçilen Aralık", _gunluk);
            kutu.Dock = DockStyle.Fill;
            kutu.Margin = new Padding(0);
            d.Controls.Add(kutu, 0, 6);
        }

        dis.Controls.Add(d);
        return dis;
    }

    /// <summary>
    /// These three helpers only bind a grid to GrafikOrtak.Kolon. The arguments are column name,
    /// header text, width weight, alignment and an optional number format.
    /// </summary>
    private void UrunKolon(string ad, string b, int w, DataGridViewContentAlignment h, string? fmt = null)
        => GrafikOrtak.Kolon(_urun, ad, b, w, h, fmt);

    private void GarsonKolon(string ad, string b, int w, DataGridViewContentAlignment h, string? fmt = null)
        => GrafikOrtak.Kolon(_garson, ad, b, w, h, fmt);

    private void IikKolon(string ad, string b, int w, DataGridViewContentAlignment h, string? fmt = null)
        => GrafikOrtak.Kolon(_iik, ad, b, w, h, fmt);

    /// <summary>Görünüm ne ise PDF o; önce çizip sonra kaydeder.</summary>
    private void Pdf()
    {
        // The suggested file name embeds both dates as yyyyMMdd. Cancelling the dialog leaves the
        // method without drawing anything.
        using var kaydet = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = $"RestoranDashboard_{_bas.Value:yyyyMMdd}-{_bit.Value:yyyyMMdd}.pdf" };
        if (kaydet.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The table itself is rendered at full size rather than the visible scroll window, so
            // rows scrolled out of view are captured too.
            using var img = new Bitmap(_duzen.Width, _duzen.Height);
            _duzen.DrawToBitmap(img, new Rectangle(0, 0, _duzen.Width, _duzen.Height));
            using (var doc = Belge(img))
            {
                // When PdfKaydet returns false, a second document is built from the same bitmap
                // and shown in preview instead. The bitmap is still alive because the preview runs
                // before the surrounding using scope ends.
                if (!ElmeMex.Masaustu.Rapor.EkstreRapor.PdfKaydet(doc, kaydet.FileName))
                {
                    Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    using var doc2 = Belge(img);
                    ElmeMex.Masaustu.Rapor.RaporMotor.Onizle(this, doc2);
                    return;
                }
                if (Mesaj.Goster(this, "PDF kaydedildi:\n" + kaydet.FileName + "\n\nDosya açılsın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(kaydet.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex) { Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Builds a landscape, single-page document. The handler reads the date pickers when the page
    /// is printed, not when the document is built.
    /// </summary>
    private PrintDocument Belge(Bitmap img)
    {
        var doc = new PrintDocument { DocumentName = "CyvoDor — Restoran Dashboard" };
        doc.DefaultPageSettings.Landscape = true;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var alan = e.MarginBounds;
            using var ustFont = new Font("Segoe UI", 12F, FontStyle.Bold);
            g.DrawString($"Restoran Dashboard    {_bas.Value:dd.MM.yyyy} – {_bit.Value:dd.MM.yyyy}", ustFont, Brushes.Black, alan.Left, alan.Top);
            float ustY = alan.Top + ustFont.GetHeight(g) + 6;
            // Scales the image to fit both the width and the height left under the title, keeping
            // its aspect ratio. With a 1000 px wide margin area and a 2000 px image the width
            // ratio is 0.5; with 700 px of free height and a 2100 px image the height ratio is
            // 0.333. The smaller value, 0.333, is used.
            float oran = Math.Min((float)alan.Width / img.Width, (alan.Bottom - ustY) / img.Height);
            g.DrawImage(img, alan.Left, ustY, img.Width * oran, img.Height * oran);
            e.HasMorePages = false;
        };
        return doc;
    }

    /// <summary>
    /// Runs on the UI thread. Any exception from the service or from Doldur ends up as red status
    /// text instead of a dialog.
    /// </summary>
    private void Getir()
    {
        // Only the date parts are compared, so a later time of day on the same date still passes.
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
            // Lets the "Yükleniyor…" text and the wait cursor paint before the blocking service
            // call holds the thread.
            Application.DoEvents();
            // Passes the picker values as they are. Any widening of the range to whole days
            // happens inside the service.
            var d = RestoranRaporServis.Ozet(_bas.Value, _bit.Value);
            Doldur(d);
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = $"{_bas.Value:dd.MM.yyyy} – {_bit.Value:dd.MM.yyyy}   ·   {d.Ozet.AdisyonSayisi:N0} adisyon";
        }
        catch (Exception ex)
        {
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Rapor alınamadı: " + ex.Message;
        }
        finally
        {
            // Resets the cursor on the success, failure and early-error paths alike.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Replaces all displayed content. Grids are cleared before filling, so repeated loads do not
    /// stack rows.
    /// </summary>
    private void Doldur(RestoranDashboardVerisi d)
    {
        var o = d.Ozet;
        _kAdisyon.Ayarla($"{o.AdisyonSayisi:N0}", "");
        _kCiro.Ayarla(N2(o.ToplamCiro) + " ₺");
        _kOrt.Ayarla(N2(o.OrtSepet) + " ₺");
        _kNakit.Ayarla(N2(o.Nakit) + " ₺");
        _kKart.Ayarla(N2(o.Kart) + " ₺");
        _kAcik.Ayarla(N2(o.Acik) + " ₺");
        _kAcikMasa.Ayarla(N2(o.AcikMasa) + " ₺", o.AcikMasaAdet > 0 ? $"{o.AcikMasaAdet} açık adisyon, tahsil edilmedi" : "açık masa yok");
        _kOdenmezPersonel.Ayarla(N2(o.OdenmezPersonelTutar) + " ₺", "Toplam Ciro'ya dahil değil");
        _kIade.Ayarla(N2(o.IadeTutar) + " ₺");
        _kIkram.Ayarla(N2(o.IkramMaliyet) + " ₺");
        _kZayi.Ayarla(N2(o.ZayiMaliyet) + " ₺");

        var odeme = new List<(string, decimal, Color)>();
        // Payment types with a zero or negative amount are left out of the ring. The colour uses
        // the original position, so a type keeps its colour even when an earlier type is skipped.
        foreach (var (o2, i) in d.Odeme.Select((x, i) => (x, i)))
            if (o2.Tutar > 0) odeme.Add((o2.Tur, o2.Tutar, Palet[i % Palet.Length]));
        // Unpaid open tables become an extra slice in the same orange as their KPI card, shown
        // only when the amount is positive.
        if (o.AcikMasa > 0) odeme.Add(("Açık Masalar", o.AcikMasa, Color.FromArgb(234, 88, 12)));
        _odeme.Ayarla(odeme);

        var saatTutarlari = new decimal[24];
        // Hours outside 0–23 are dropped. If the same hour appears twice, the later entry
        // overwrites the earlier one instead of adding to it.
        foreach (var s in d.Saatlik) if (s.Saat is >= 0 and < 24) saatTutarlari[s.Saat] = s.Tutar;
        _saat.Ayarla(saatTutarlari);

        var grup = new List<(string, decimal, Color)>();
        // Only the first 20 groups are drawn, in the order the service returns them. With ten
        // colours, group 0 and group 10 share a colour.
        for (int i = 0; i < d.Grup.Count && i < 20; i++)
            grup.Add((d.Grup[i].Ad, d.Grup[i].Tutar, Palet[i % Palet.Length]));
        _grup.Ayarla(grup);

        _urun.Rows.Clear();
        // The product grid is capped at 50 rows; the garson grid below shows every entry.
        foreach (var u in d.Urun.Take(50)) _urun.Rows.Add(u.Ad, u.Adet, u.Tutar, u.Maliyet, u.Kar);

        _garson.Rows.Clear();
        foreach (var g in d.Garson) _garson.Rows.Add(g.Ad, g.Satis, g.Tahsilat, g.AdisyonSayisi, g.OrtHesap);

        _iik.Rows.Clear();
        foreach (var i in d.IadeIkramZayi)
        {
            // Maps the known type codes to display labels and shows any other code unchanged.
            string tur = i.Tur switch
            {
                "IADE" => "İade",
                "IKRAM" => "İkram",
                "ZAYI" => "Zayi",
                _ => i.Tur
            };
            // Returns are valued at their sale amount, while complimentary and waste rows show
            // cost. That is why the column is titled "Tutar / Maliyet".
            decimal deger = i.Tur == "IADE" ? i.Tutar : i.Maliyet;
            _iik.Rows.Add(tur, i.Ad, i.Adet, deger);
        }

        // Seçilen aralıktaki TÜM günleri çiz (satışı olmayan gün 0 görünsün); uzun aralıksa olduğu gibi
        var gunler = new List<(DateTime, decimal)>();
        // Counts both end days. For March 1 to March 7 the result is 7.
        int gunSayisi = (_bit.Value.Date - _bas.Value.Date).Days + 1;
        if (gunSayisi is > 0 and <= 370)
        {
            // Throws if two entries share the same date. Getir catches that and shows it as a load
            // error. Days missing from the data are filled with 0 so gaps appear as empty bars.
            var satisli = d.Gunluk.ToDictionary(x => x.Gun.Date, x => x.Tutar);
            for (var t = _bas.Value.Date; t <= _bit.Value.Date; t = t.AddDays(1))
                gunler.Add((t, satisli.TryGetValue(t, out var v) ? v : 0));
        }
        else
        {
            // When the range is longer than 370 days, only the days the service returned are
            // drawn, so days without sales are skipped.
            foreach (var g in d.Gunluk) gunler.Add((g.Gun, g.Tutar));
        }
        _gunluk.Ayarla(gunler);
    }

    /// <summary>
    /// Shared money formatter for the KPI cards, always two decimals in Turkish grouping.
    /// </summary>
    private static string N2(decimal d) => d.ToString("N2", Tr);
}
