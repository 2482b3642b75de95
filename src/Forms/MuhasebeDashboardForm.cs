/*
 * Builds a maximized accounting dashboard with a header, a filter bar holding a reference date,
 * and a scrolling body of ten KPI cards, two aging bar charts, two top-ten grids, a ring chart and
 * a planned-entry grid. The constructor lays out the controls, and Load runs Getir; the Getir and
 * Bugün buttons call it again. Getir pulls exchange rates, aging rows, cash/bank balances, cheques
 * and planned entries from service classes, converts foreign amounts to TL with one rate
 * dictionary, and writes the results into the widgets. DilimVeri turns aging rows into chart
 * slices using the same conversion rule. Pdf renders the table stored in _duzen to a bitmap and
 * prints it on one landscape page, opening a preview when saving fails.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Muhasebe gösterge paneli — alıcı/satıcı risk, çek/senet portföyü, kasa-banka ve planlanmış
/// işlemler tek ekranda; grafikler GDI+ ile, veriler lokal SQL'den.
/// </summary>
public sealed class MuhasebeDashboardForm : Form
{
    /// <summary>
    /// N2 formats with this culture, so amounts use dot grouping and a comma decimal: 1234567.5
    /// becomes "1.234.567,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kasa/Banka ve Çek/Senet gibi pasta dilimleri için paletle uyumlu ek renkler.</summary>
    private static readonly Color[] Palet =
    {
        Color.FromArgb(14, 165, 233), Color.FromArgb(16, 185, 129), Color.FromArgb(245, 158, 11),
        Color.FromArgb(139, 92, 246), Color.FromArgb(239, 68, 68),  Color.FromArgb(20, 184, 166),
        Color.FromArgb(236, 72, 153), Color.FromArgb(99, 102, 241)
    };

    /// <summary>
    /// Assigned in Govde while the constructor runs. Pdf sizes its bitmap from this table's full
    /// width and height, not from the visible scroll area.
    /// </summary>
    private TableLayoutPanel _duzen = null!;
    /// <summary>
    /// Getir reads only the date part of this value. The PDF file name and page heading use it as
    /// well.
    /// </summary>
    private readonly DateTimePicker _referans = new()
        { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
    private readonly Label _durum = new();

    /// <summary>
    /// Each card is built with a title and an accent color. Getir fills it through Ayarla with a
    /// value text and a sub-caption.
    /// </summary>
    private readonly KpiKart _kAlacak = new("Toplam Alacak", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kBorc = new("Toplam Borç", UiTema.Tehlike);
    private readonly KpiKart _kNet = new("Net Bakiye", UiTema.Vurgu);
    private readonly KpiKart _kAlacakGecmis = new("Vadesi Geçmiş Alacak", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kBorcGecmis = new("Vadesi Geçmiş Borç", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kCekAlinan = new("Alınan Çek/Senet", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kCekVerilen = new("Verilen Çek/Senet", UiTema.Tehlike);
    private readonly KpiKart _kPlanli = new("Planlanmış İşlem", Color.FromArgb(124, 58, 237));
    private readonly KpiKart _kKasa = new("Kasa Bakiyesi", Color.FromArgb(14, 165, 233));
    private readonly KpiKart _kBanka = new("Banka Bakiyesi", Color.FromArgb(99, 102, 241));

    /// <summary>
    /// These widgets are created once, and Getir clears or refills them in place on every reload.
    /// </summary>
    private readonly YatayBarGrafik _alacakYas = new();
    private readonly YatayBarGrafik _borcYas = new();
    private readonly HalkaGrafik _cekHalka = new();
    private readonly DataGridView _enBuyukAlacak = new();
    private readonly DataGridView _enBuyukBorc = new();
    private readonly DataGridView _planliTablo = new();

    public MuhasebeDashboardForm()
    {
        Text = "CyvoDor — Muhasebe Dashboard";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        // Docked controls added later are docked first. Baslik therefore ends up on top, FiltreBar
        // sits below it, and the Fill body takes the remaining space, so changing the order of
        // these adds changes the stacking.
        Controls.Add(Govde());
        Controls.Add(FiltreBar());
        Controls.Add(Baslik());
        // Data is loaded on Load rather than in the constructor, once the window exists.
        Load += (_, _) => Getir();
    }

    private Panel Baslik()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        panel.Controls.Add(new Label
        {
            Text = "Muhasebe Dashboard", ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(16, 12)
        });
        var kapat = new PosButton
        {
            Text = "Kapat", Renk = Color.FromArgb(51, 65, 85), Size = new Size(90, 34),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        kapat.Click += (_, _) => Close();
        panel.Controls.Add(kapat);
        // Before docking, the panel has its default width, so the button is placed again on every
        // resize. 106 is the 90-pixel button plus a 16-pixel right gap.
        panel.Resize += (_, _) => kapat.Location = new Point(panel.Width - 106, 8);
        kapat.Location = new Point(panel.Width - 106, 8);
        return panel;
    }

    private Panel FiltreBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel,
            Padding = new Padding(14, 10, 14, 10)
        };
        // Satırda kalsın diye yatay düzen — normal Panel sağı kırpar, hiçbir buton görünmezdi
        var satir = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        satir.Controls.Add(new Label
        {
            Text = "Yaşlandırma Tarihi:", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Margin = new Padding(0, 8, 4, 0)
        });
        // The top margin lines up the picker with the label text inside the flow row.
        _referans.Margin = new Padding(0, 4, 12, 0);
        satir.Controls.Add(_referans);

        var getir = new PosButton { Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(120, 34), Margin = new Padding(0, 3, 8, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        getir.Click += (_, _) => Getir();
        satir.Controls.Add(getir);

        var bugun = new PosButton { Text = "Bugün", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(94, 34), Margin = new Padding(0, 3, 4, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        // Resets the picker to today and reloads at once, so the user does not need to press Getir
        // as well.
        bugun.Click += (_, _) => { _referans.Value = DateTime.Today; Getir(); };
        satir.Controls.Add(bugun);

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

    /// <summary>Tüm dashboard gövdesi tek dikey kaydırılabilir akış olarak dizilir.</summary>
    private Panel Govde()
    {
        // The outer panel scrolls. The inner table is docked top and auto-sized, so it grows to
        // its fixed rows (104+104+300+320+320 plus 26 padding = 1174 px) and a scrollbar appears
        // when the window is shorter.
        var kaydiri = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        var duzen = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 5,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        // With FixedSize growth, placing a control outside these five rows throws instead of
        // adding a row.
        _duzen = duzen;
        duzen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));   // KPI satır 1 (5 kart + boşluk)
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));   // KPI satır 2 (5 kart + boşluk)
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 300F));   // Yaşlandırma grafikleri
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 320F));   // En büyük alacak/borç tabloları
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 320F));   // Çek grafiği + Planlanmış tablosu

        duzen.Controls.Add(GrafikOrtak.KpiSatir(12, _kAlacak, _kBorc, _kNet, _kAlacakGecmis, _kBorcGecmis), 0, 0);
        duzen.Controls.Add(GrafikOrtak.KpiSatir(12, _kKasa, _kBanka, _kCekAlinan, _kCekVerilen, _kPlanli), 0, 1);
        duzen.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Alacak Yaşlandırma (Alıcı)", _alacakYas),
            GrafikOrtak.Kutu("Borç Yaşlandırma (Satıcı)", _borcYas)), 0, 2);

        // Getir adds rows by position in this column order: code, title, currency, overdue amount,
        // then total. The overdue amount is in the account's own currency, while the total is
        // converted to TL.
        GrafikOrtak.GridBicim(_enBuyukAlacak);
        GrafikOrtak.Kolon(_enBuyukAlacak, "kodu", "Kodu", 13);
        GrafikOrtak.Kolon(_enBuyukAlacak, "unvan", "Ünvan", 30);
        GrafikOrtak.Kolon(_enBuyukAlacak, "doviz", "Dvz", 9, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_enBuyukAlacak, "gecmis", "Vadesi Geçmiş", 22, DataGridViewContentAlignment.MiddleRight, "N2");
        GrafikOrtak.Kolon(_enBuyukAlacak, "tl", "Toplam (TL)", 26, DataGridViewContentAlignment.MiddleRight, "N2");

        GrafikOrtak.GridBicim(_enBuyukBorc);
        GrafikOrtak.Kolon(_enBuyukBorc, "kodu", "Kodu", 13);
        GrafikOrtak.Kolon(_enBuyukBorc, "unvan", "Ünvan", 30);
        GrafikOrtak.Kolon(_enBuyukBorc, "doviz", "Dvz", 9, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_enBuyukBorc, "gecmis", "Vadesi Geçmiş", 22, DataGridViewContentAlignment.MiddleRight, "N2");
        GrafikOrtak.Kolon(_enBuyukBorc, "tl", "Toplam (TL)", 26, DataGridViewContentAlignment.MiddleRight, "N2");
        duzen.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("En Büyük Alacaklar (ilk 10)", _enBuyukAlacak),
            GrafikOrtak.Kutu("En Büyük Borçlar (ilk 10)", _enBuyukBorc)), 0, 3);

        GrafikOrtak.GridBicim(_planliTablo);
        // Vade receives text that is already formatted, so the N2 format applies only to the tutar
        // column.
        GrafikOrtak.Kolon(_planliTablo, "vade", "Vade", 14, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_planliTablo, "hesap", "Hesap", 34);
        GrafikOrtak.Kolon(_planliTablo, "tur", "Tür", 24);
        GrafikOrtak.Kolon(_planliTablo, "tutar", "Tutar TL", 28, DataGridViewContentAlignment.MiddleRight, "N2");
        duzen.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Çek/Senet Portföyü", _cekHalka),
            GrafikOrtak.Kutu("Planlanmış İşlemler (yaklaşan/geciken)", _planliTablo)), 0, 4);

        kaydiri.Controls.Add(duzen);
        return kaydiri;
    }

    /// <summary>Tüm veriyi çekip ekrana basar; yükleme süresince bekleme imleci gösterilir.</summary>
    private void Getir()
    {
        try
        {
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "Yükleniyor…";
            // Pumps pending messages so the status text and wait cursor repaint before the
            // synchronous queries block the UI thread.
            Application.DoEvents();
            var referans = _referans.Value.Date;

            Dictionary<string, decimal> kurlar;
            // If fetching rates throws, the dictionary is empty. Every non-TL amount is then
            // multiplied by 1 and summed as if it were TL.
            try { kurlar = SatisServis.KurGetir(); }
            catch { kurlar = new Dictionary<string, decimal>(); }

            // Rows are split by HesapTipId into alicilar (120) and saticilar (320). Rows with any
            // other id are ignored by every figure below.
            var yas = CariYaslandirmaServis.Listele(referans);
            var alicilar = yas.Where(x => x.HesapTipId == 120).ToList();
            var saticilar = yas.Where(x => x.HesapTipId == 320).ToList();

            // Example: "USD" with 100 and a rate of 32.5 gives 3250. If the rate is missing or not
            // positive, 100 is returned unchanged. "TL" in any letter case is never multiplied.
            decimal TlKur(string doviz, decimal tutar) =>
                doviz.Equals("TL", StringComparison.OrdinalIgnoreCase)
                    ? tutar
                    : tutar * (kurlar.TryGetValue(doviz, out var k) && k > 0 ? k : 1m);

            decimal aTl = alicilar.Sum(x => TlKur(x.Doviz, x.Toplam));
            decimal bTl = saticilar.Sum(x => TlKur(x.Doviz, x.Toplam));
            decimal aGecTl = alicilar.Sum(x => TlKur(x.Doviz, x.VadesiGecmisToplam));
            decimal bGecTl = saticilar.Sum(x => TlKur(x.Doviz, x.VadesiGecmisToplam));

            _kAlacak.Ayarla(N2(aTl) + " ₺", "");
            _kBorc.Ayarla(N2(bTl) + " ₺", "");
            _kNet.Ayarla(N2(aTl - bTl) + " ₺", "");
            // The overdue share is rounded to a whole percent: 250 of 1000 gives "%25 oranında".
            // When the total is zero or negative the caption stays empty, which avoids division by
            // zero.
            _kAlacakGecmis.Ayarla(N2(aGecTl) + " ₺", aTl > 0 ? $"%{Math.Round(aGecTl / aTl * 100)} oranında" : "");
            _kBorcGecmis.Ayarla(N2(bGecTl) + " ₺", bTl > 0 ? $"%{Math.Round(bGecTl / bTl * 100)} oranında" : "");

            _alacakYas.Ayarla(DilimVeri(alicilar, kurlar), "₺", "N2");
            _borcYas.Ayarla(DilimVeri(saticilar, kurlar), "₺", "N2");

            _enBuyukAlacak.Rows.Clear();
            // Accounts are ranked by their converted total so different currencies compare in TL.
            // Take keeps at most 10.
            foreach (var x in alicilar.OrderByDescending(x => TlKur(x.Doviz, x.Toplam)).Take(10))
                _enBuyukAlacak.Rows.Add(x.Kodu, x.Unvan, x.Doviz, x.VadesiGecmisToplam, TlKur(x.Doviz, x.Toplam));
            _enBuyukBorc.Rows.Clear();
            foreach (var x in saticilar.OrderByDescending(x => TlKur(x.Doviz, x.Toplam)).Take(10))
                _enBuyukBorc.Rows.Add(x.Kodu, x.Unvan, x.Doviz, x.VadesiGecmisToplam, TlKur(x.Doviz, x.Toplam));

            var kasaBanka = FisServis.KasaBankaBakiyeleri();
            // The same conversion applies to balances, with id 100 summed into kasa and 102 into
            // bankaTl.
            decimal kasa = kasaBanka.Where(x => x.HesapTipId == 100).Sum(x => TlKur(x.Doviz, x.Bakiye));
            decimal bankaTl = kasaBanka.Where(x => x.HesapTipId == 102).Sum(x => TlKur(x.Doviz, x.Bakiye));
            _kKasa.Ayarla(N2(kasa) + " ₺", "yalnız fişlenen");
            _kBanka.Ayarla(N2(bankaTl) + " ₺", "yalnız fişlenen");

            var cekler = CekSenetServis.Listele(Common.KayitDurum.Aktif, new DateTime(2000, 1, 1), DateTime.Today.AddYears(5));
            // These sums use TlTutar directly, without TlKur.
            decimal alinan = cekler.Where(c => c.CekTurId is 1 or 2)
                .Sum(c => c.TlTutar);
            decimal verilen = cekler.Where(c => c.CekTurId is -2 or -1)
                .Sum(c => c.TlTutar);
            _kCekAlinan.Ayarla(N2(alinan) + " ₺", "");
            _kCekVerilen.Ayarla(N2(verilen) + " ₺", "");
            // Slices are added only for positive totals, so the ring chart may receive an empty
            // list.
            var pasta = new List<(string Ad, decimal Deger, Color Renk)>();
            if (alinan > 0) pasta.Add(("Alınan", alinan, Palet[1]));
            if (verilen > 0) pasta.Add(("Verilen", verilen, Palet[4]));
            _cekHalka.Ayarla(pasta);

            var planli = FisServis.PlanliFisler();
            // The card sums and counts every planned entry, while the grid below shows only the 30
            // earliest by Vade.
            _kPlanli.Ayarla(N2(planli.Sum(x => x.TutarTl)) + " ₺", $"{planli.Count} işlem");
            _planliTablo.Rows.Clear();
            foreach (var x in planli.OrderBy(x => x.Vade).Take(30))
                _planliTablo.Rows.Add(x.Vade.ToString("dd.MM.yyyy"),
                    x.HesapAdi.Length > 0 ? x.HesapAdi : x.HesapKodu, x.FisTuru, x.TutarTl);

            _durum.Text = $"{referans:dd.MM.yyyy} itibarıyla   ·   {alicilar.Count} alıcı, {saticilar.Count} satıcı hesap";
        }
        catch (Exception ex)
        {
            // Any failure turns the status text red. Widgets already updated before the failure
            // keep their new values, and the rest keep their previous ones.
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Dashboard alınamadı: " + ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the wait cursor never stays on.
            UseWaitCursor = false;
        }
    }

    /// <summary>Gecikme + Gelecek toplamlarını 8 dilimlik grafik verisine çevirir.
    /// TL'ye çeviri kurlar sözlüğüyle — döviz hesaplar da doğru toplanır.</summary>
    private static List<(string Ad, decimal Deger, Color Renk)> DilimVeri(
        List<CariYaslandirmaOzet> liste, Dictionary<string, decimal> kurlar)
    {
        // Uses the same conversion rule as Getir, applied to the rate dictionary passed in.
        decimal TlKur(string doviz, decimal tutar) =>
            doviz.Equals("TL", StringComparison.OrdinalIgnoreCase)
                ? tutar
                : tutar * (kurlar.TryGetValue(doviz, out var k) && k > 0 ? k : 1m);
        (string Ad, Func<CariYaslandirmaOzet, decimal> Sec, Color Renk)[] dilimler =
        {
            ("90+ Gün Gecikmiş",    o => o.Gun90Uzeri,     UiTema.Tehlike),
            ("61-90 Gün Gecikmiş",  o => o.Gun61_90,       Color.FromArgb(239, 68, 68)),
            ("31-60 Gün Gecikmiş",  o => o.Gun31_60,       Color.FromArgb(245, 158, 11)),
            ("1-30 Gün Gecikmiş",   o => o.Gun1_30,        Color.FromArgb(217, 119, 6)),
            ("0-30 Gün İçinde",     o => o.GelecekGun0_30, Color.FromArgb(16, 185, 129)),
            ("31-60 Gün İçinde",    o => o.GelecekGun31_60, Color.FromArgb(5, 150, 105)),
            ("61-90 Gün İçinde",    o => o.GelecekGun61_90, Color.FromArgb(4, 120, 87)),
            ("90+ Gün Sonra",       o => o.GelecekGun90Uzeri, Color.FromArgb(6, 95, 70)),
        };
        // Slices keep the array order, from the oldest overdue bucket to the furthest future one.
        var veri = new List<(string Ad, decimal Deger, Color Renk)>();
        foreach (var (ad, sec, renk) in dilimler)
        {
            // Each bucket is summed across all accounts after conversion. A bucket whose total is
            // zero or negative is dropped, and input where every bucket is zero yields an empty
            // list.
            decimal tutar = liste.Sum(o => TlKur(o.Doviz, sec(o)));
            if (tutar > 0) veri.Add((ad, tutar, renk));
        }
        return veri;
    }

    /// <summary>Şu an görünen dashboard'u (tüm kutular/grafikler) PDF olarak dışarı verir.</summary>
    private void Pdf()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"MuhasebeDashboard_{_referans.Value:yyyyMMdd}.pdf"
        };
        // Cancelling returns before anything is rendered.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The snapshot is taken once at the current on-screen size, and every print document
            // built below draws this same bitmap.
            using var bmp = new Bitmap(_duzen.Width, _duzen.Height);
            _duzen.DrawToBitmap(bmp, new Rectangle(0, 0, _duzen.Width, _duzen.Height));
            // This local factory lets the preview get its own PrintDocument with the same page
            // handler instead of reusing doc0.
            PrintDocument PrintDoc()
            {
                var doc = new PrintDocument
                {
                    DocumentName = "CyvoDor — Muhasebe Dashboard",
                    DefaultPageSettings = { Landscape = true }
                };
                doc.PrintPage += (_, e) =>
                {
                    var g = e.Graphics!;
                    var s = e.MarginBounds;
                    using var baslikFont = new Font("Segoe UI", 12F, FontStyle.Bold);
                    g.DrawString($"Muhasebe Dashboard    {_referans.Value:dd.MM.yyyy} itibarıyla",
                        baslikFont, Brushes.Black, s.Left, s.Top);
                    // The image starts 6 units below the heading line.
                    float y = s.Top + baslikFont.GetHeight(g) + 6;
                    // The scale keeps the aspect ratio. Example: 900 wide by 600 free against a
                    // 1200x1600 bitmap gives min(0.75, 0.375) = 0.375, so height limits the scale.
                    float oran = Math.Min((float)s.Width / bmp.Width, (s.Bottom - y) / bmp.Height);
                    g.DrawImage(bmp, s.Left, y, bmp.Width * oran, bmp.Height * oran);
                    // Everything goes on one page, however tall the dashboard is.
                    e.HasMorePages = false;
                };
                return doc;
            }

            using var doc0 = PrintDoc();
            // When this returns false, the preview is shown instead and the method returns without
            // the open-file prompt.
            if (!EkstreRapor.PdfKaydet(doc0, dlg.FileName))
            {
                Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                using var doc1 = PrintDoc();
                RaporMotor.Onizle(this, doc1);
                return;
            }
            if (Mesaj.Goster(this, "PDF kaydedildi:\n" + dlg.FileName + "\n\nDosya açılsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // UseShellExecute makes the saved file open in the application associated with
                // .pdf.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Failures from rendering, saving, preview or opening the file all end here.
            Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Two decimals with Turkish grouping. Every KPI value passes through this helper before " ₺"
    /// is appended.
    /// </summary>
    private static string N2(decimal d) => d.ToString("N2", Tr);
}
