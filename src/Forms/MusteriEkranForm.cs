/*
 * Shows the sale to the customer in a borderless full-screen window on a non-primary monitor. Ac
 * picks the screen, and the constructor builds the layout: a read-only grid in the middle, a
 * footer with totals and currency conversions, a gradient band on top, and a full-size cover panel
 * over all of them. SepetGoster and SepetGosterAdisyon hide the cover and rebuild the grid and
 * footer from the lines passed in. Tesekkur shows the cover with a thank-you message and the
 * total, then starts a six-second timer that calls Karsilama. Karsilama puts back the welcome
 * cover and clears the footer.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;
/// <summary>Müşteri (ikinci monitör) ekranı.
/// Alışverişi kalem kalem gösterir; satış bitince teşekkür mesajı ve toplam tutar gösterilir.</summary>
public sealed class MusteriEkranForm : Form
{
    /// <summary>
    /// Set once in the constructor, from the parameter or else the signed-in user's firm code; used
    /// as the band title and the cover heading.
    /// </summary>
    private readonly string _unvan;
    /// <summary>
    /// Loaded once when the form is created; the top band and the cover both use this one image,
    /// and Dispose releases it.
    /// </summary>
    private readonly Image? _logo = LogoYukle();
    private readonly DataGridView _grid = new();
    private readonly Label _kalem = new(), _net = new(), _doviz = new();
    /// <summary>
    /// When visible, the cover fills the form above the grid, footer and band, so its visibility
    /// decides which screen the customer sees.
    /// </summary>
    private readonly Panel _kapak = new();
    private readonly PictureBox _kapakLogo = new();
    private readonly Label _kapakBaslik = new(), _kapakMesaj = new(), _kapakTutar = new();
    private readonly Label _teraziLbl = new();
    /// <summary>
    /// The tick calls Karsilama, which stops the timer, so each Tesekkur call fires it only once,
    /// six seconds later.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tesekkurSaat = new() { Interval = 6000 };
    /// <summary>
    /// Null when the setting cannot be resolved to a colour; the cover and the firm-logo plate then
    /// use their fallback colours.
    /// </summary>
    private readonly Color? _zemin = UiTema.RenkCoz(Ayarlar.Al("MusteriEkranZemin"));
    /// <summary>
    /// Percentage of the cover's width given to the logo; kept within 20–95.
    /// </summary>
    private readonly int _logoYuzde;
    /// <summary>Firma logosu: ayarlarda seçilen dosya; dosya kilitlenmesin diye
    /// bellekten okunup kopyalanır. Yoksa null → başlık metni gösterilir.</summary>
    private static Image? LogoYukle()
    {
        // Any failure, such as a missing or unreadable file, returns null. Reading the bytes into
        // memory closes the file at once. Copying into a new Bitmap gives an image that does not
        // depend on the stream, so the stream and the source image can both be disposed here.
        try
        {
            var yol = Ayarlar.Al("MusteriEkranLogo");
            if (string.IsNullOrWhiteSpace(yol) || !File.Exists(yol))
                return null;
            using var ms = new MemoryStream(File.ReadAllBytes(yol));
            using var src = Image.FromStream(ms);
            return new Bitmap(src);
        }
        catch { return null; }
    }
    /// <summary>İkinci monitörü bulur — tek monitörle çalışan makinelerde
    /// pencere AÇILMAZ.</summary>
    public static MusteriEkranForm? Ac()
    {
        // With more than two monitors, the first non-primary screen in AllScreens order is used.
        var ekran = Screen.AllScreens.FirstOrDefault(s => !s.Primary);
        if (ekran == null) return null;
        var f = new MusteriEkranForm(ekran);
        // Shown modeless; the caller keeps the returned form and decides when it closes.
        f.Show();
        return f;
    }
    /// <summary>Pencere odak ALMAZ — ana pencereden odak çalmasın.</summary>
    protected override bool ShowWithoutActivation => true;
    private MusteriEkranForm(Screen ekran)
    {
        _logoYuzde = Ayarlar.Tam("MusteriEkranLogoBoyut", 0);
        // Out-of-range values, including the default 0, fall back to 60. For example, 10 becomes
        // 60 and 80 stays 80.
        if (_logoYuzde < 20 || _logoYuzde > 95) _logoYuzde = 60;
        // Müşteri ekranı ünvanı parametresi; boşsa firma kodu
        _unvan = ParamServis.Metin("Müşteri Ekranı Ünvanı", "");
        if (string.IsNullOrWhiteSpace(_unvan))
            _unvan = Oturum.Kullanici?.FirmaKodu ?? "CyvoDor";
        Text = "CyvoDor — Müşteri Ekranı";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Taking the screen's bounds, with no border, makes the window cover that whole monitor.
        Bounds = ekran.Bounds;
        ShowInTaskbar = false;
        BackColor = Tema.Arkaplan;
        DoubleBuffered = true;
        // Yerleşim sırası: gövde, alt panel, üst bant; ardından kapak ve terazi göstergesi.
        Controls.Add(GovdeKur());
        Controls.Add(AltPanelKur());
        Controls.Add(UstPanelKur());
        // KapakKur adds the cover itself and brings it to the front.
        KapakKur();
        Controls.Add(TeraziLblKur());
        _tesekkurSaat.Tick += (_, _) =>
        {
            Karsilama();
        };
        // Açılış ekranı: bant üstte (UstPanelKur) + firma logosu + Hoş Geldiniz
        Karsilama();
    }
    /// <summary>Gömülü logo1 amblemi — üst bandın ortasında beyaz plaka içinde çizilir.</summary>
    private static readonly Image? Amblem = AmblemYukle();
    private static Image? AmblemYukle()
    {
        try
        {
            // GetManifestResourceStream returns null when no resource has this name, and that case
            // gives a null emblem.
            using var s = typeof(DegradePanel).Assembly.GetManifestResourceStream("logo1.png");
            return s == null ? null : Image.FromStream(s);
        }
        catch { return null; }
    }

    /// <summary>Üst bant: degrade dolgu; ortada amblem, o yoksa mağaza ünvanı;
    /// firma logosu varsa solda plaka içinde.</summary>
    private System.Windows.Forms.Control UstPanelKur()
    {
        // The plate behind the firm logo uses the configured background, or white when none is
        // set.
        var p = new DegradePanel
        {
            Dock = DockStyle.Top,
            Height = 84,
            Baslik = _unvan,
            FirmaLogo = _logo,
            PlakaRenk = _zemin ?? Color.White,
            UstRenk = Tema.MarkaKoyu,
            AltRenk = Tema.Marka,
            CizgiRenk = Tema.Vurgu,
        };
        return p;
    }

    /// <summary>Terazi ağırlık göstergesi; her okumada rengi değişir.</summary>
    private bool _teraziRenkToggle;
    /// <summary>
    /// Not docked. Its x position comes from the form width, which is already the screen width
    /// here, and the right anchor keeps the 24 px margin. The y of 96 places it just below the 84
    /// px band. It stays hidden until the first TeraziGoster call.
    /// </summary>
    private System.Windows.Forms.Control TeraziLblKur()
    {
        _teraziLbl.AutoSize = false;
        _teraziLbl.Size = new Size(260, 60);
        _teraziLbl.Location = new Point(Width - _teraziLbl.Width - 24, 96);
        _teraziLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _teraziLbl.Font = new Font("Segoe UI", 22, FontStyle.Bold);
        _teraziLbl.ForeColor = Color.White;
        _teraziLbl.BackColor = Tema.Vurgu;
        _teraziLbl.TextAlign = ContentAlignment.MiddleCenter;
        _teraziLbl.Text = "0.000 kg";
        _teraziLbl.Visible = false;
        return _teraziLbl;
    }

    /// <summary>
    /// The grid is for display only: read-only, unsortable, with no row headers. TabStop false
    /// keeps it from taking focus.
    /// </summary>
    private System.Windows.Forms.Control GovdeKur()
    {
        var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 12), BackColor = Tema.Arkaplan };
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.BackgroundColor = Tema.Arkaplan;
        _grid.GridColor = Tema.Cizgi;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = Tema.MarkaKoyu,
            Font = new Font("Segoe UI", 13, FontStyle.Bold),
            SelectionBackColor = Color.White,
        };
        _grid.ColumnHeadersHeight = 44;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Tema.Arkaplan,
            ForeColor = Tema.Metin,
            SelectionBackColor = Tema.Vurgu,
            SelectionForeColor = Color.White,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
        };
        _grid.RowTemplate.Height = 56;
        _grid.TabStop = false;
        // Fill weights 55/12/15/18 add up to 100, so the product column gets about 55% of the
        // width.
        _grid.Columns.Add(Kol("adi", "Ürün", 55, DataGridViewContentAlignment.MiddleLeft));
        // "0.###" drops trailing zeros: 2 shows as "2" and 1.5 as "1,5" with the Turkish culture.
        _grid.Columns.Add(Kol("miktar", "Miktar", 12, DataGridViewContentAlignment.MiddleRight, "0.###"));
        _grid.Columns.Add(Kol("fiyat", "Fiyat", 15, DataGridViewContentAlignment.MiddleRight, "N2"));
        _grid.Columns.Add(Kol("tutar", "Tutar", 18, DataGridViewContentAlignment.MiddleRight, "N2"));
        govde.Controls.Add(_grid);
        return govde;
    }

    /// <summary>
    /// Builds a non-sortable text column. When a format is given, it also sets the Turkish culture,
    /// so N2 shows 1234.5 as "1.234,50".
    /// </summary>
    private static DataGridViewTextBoxColumn Kol(string ad, string baslik, int oran, DataGridViewContentAlignment hiza, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = ad,
            HeaderText = baslik,
            FillWeight = oran,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        c.DefaultCellStyle.Alignment = hiza;
        if (fmt != null)
        {
            c.DefaultCellStyle.Format = fmt;
            c.DefaultCellStyle.FormatProvider = Tr;
        }

        return c;
    }

    private System.Windows.Forms.Control AltPanelKur()
    {
        // Fixed height of 150 px for the line summary, the TOTAL caption, the large net amount and
        // the currency line.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Tema.MarkaKoyu, Padding = new Padding(24, 10, 24, 8) };
        _kalem.AutoSize = true;
        _kalem.ForeColor = Color.FromArgb(147, 197, 253);
        _kalem.Font = new Font("Segoe UI", 14);
        _kalem.Location = new Point(24, 14);
        var toplamCap = new Label
        {
            Text = "TOPLAM",
            AutoSize = true,
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            Location = new Point(24, 52),
        };
        _net.AutoSize = false;
        _net.ForeColor = Color.White;
        _net.Font = new Font("Segoe UI", 52, FontStyle.Bold);
        _net.TextAlign = ContentAlignment.BottomRight;
        var dovizBoyut = Ayarlar.Tam("MusteriDovizYazi", 0);
        // Font sizes outside 8–40 points, including the default 0, become 18.
        var dovizPt = dovizBoyut >= 8 && dovizBoyut <= 40 ? (float)dovizBoyut : 18;
        _doviz.AutoSize = true;
        _doviz.ForeColor = Color.FromArgb(191, 219, 254);
        _doviz.Font = new Font("Segoe UI", dovizPt, FontStyle.Bold);
        footer.Controls.Add(_kalem);
        footer.Controls.Add(toplamCap);
        footer.Controls.Add(_net);
        footer.Controls.Add(_doviz);
        // Dock=Bottom; panelin gerçek boyu layout sonrası okunabilsin diye konum/boyut boyut değişiminde yapılıyor
        footer.SizeChanged += (_, _) =>
        {
            // The net amount fills the right two-thirds. For example, a 1920 px footer gives x =
            // 640 and width 1920 − 640 − 24 = 1256. The currency line stays 10 px above the
            // bottom, whatever its font height.
            _net.Bounds = new Rectangle(footer.Width / 3, 8, footer.Width - footer.Width / 3 - 24, 92);
            _doviz.Location = new Point(24, footer.Height - _doviz.Height - 10);
        };
        return footer;
    }

    private void KapakKur()
    {
        _kapak.Dock = DockStyle.Fill;
        _kapak.BackColor = _zemin ?? Tema.Arkaplan;
        // Backgrounds brighter than 0.6 get dark text colours. With no configured background, the
        // light colours are used on the theme background.
        var aciklik = _zemin is { } z ? z.GetBrightness() > 0.6f : false;
        _kapakBaslik.AutoSize = false;
        _kapakBaslik.ForeColor = aciklik ? Color.FromArgb(15, 23, 42) : Color.White;
        _kapakBaslik.Font = new Font("Segoe UI", 40, FontStyle.Bold);
        _kapakBaslik.TextAlign = ContentAlignment.BottomCenter;
        _kapakBaslik.Text = _unvan;
        _kapakMesaj.AutoSize = false;
        _kapakMesaj.ForeColor = aciklik ? Color.FromArgb(180, 83, 9) : Color.FromArgb(250, 204, 21);
        _kapakMesaj.Font = new Font("Gabriola", 44, FontStyle.Bold);
        _kapakMesaj.TextAlign = ContentAlignment.MiddleCenter;
        _kapakTutar.AutoSize = false;
        _kapakTutar.ForeColor = aciklik ? Color.FromArgb(30, 64, 175) : Color.FromArgb(147, 197, 253);
        _kapakTutar.Font = new Font("Segoe UI", 32, FontStyle.Bold);
        _kapakTutar.TextAlign = ContentAlignment.MiddleCenter;
        _kapakLogo.SizeMode = PictureBoxSizeMode.Zoom;
        _kapakLogo.BackColor = _kapak.BackColor;
        _kapakLogo.Image = _logo;
        // A loaded logo replaces the text heading; only one of the two is visible.
        _kapakLogo.Visible = _logo != null;
        _kapakBaslik.Visible = _logo == null;
        _kapak.Controls.Add(_kapakLogo);
        _kapak.Controls.Add(_kapakBaslik);
        _kapak.Controls.Add(_kapakMesaj);
        _kapak.Controls.Add(_kapakTutar);
        _kapak.SizeChanged += (_, _) =>
        {
            var w = _kapak.Width;
            var h = _kapak.Height;
            var logoW = w * _logoYuzde / 100;
            // Example with a 1920×1000 cover and 60%: logoW = 1152 and logoH = min(350, 600) =
            // 350, placed at (384, 50). Across 20–95 the height stays below 0.6h, so the
            // three-fifths cap is not reached.
            var logoH = Math.Min((int)(h * 0.35f * _logoYuzde / 60), h * 3 / 5);
            _kapakLogo.Bounds = new Rectangle((w - logoW) / 2, h / 20, logoW, logoH);
            _kapakBaslik.Bounds = new Rectangle(0, 0, w, h * 2 / 5);
            // With the example above, mesajY = max(400, 50 + 350) + 8 = 408. The message then
            // takes 800 − 408 = 392 px, with at least h/8, and the amount fills the bottom fifth
            // from y = 800.
            var mesajY = _logo != null
                ? Math.Max(h * 2 / 5, h / 20 + logoH) + 8
                : h * 2 / 5 + 8;
            _kapakMesaj.Bounds = new Rectangle(0, mesajY, w, Math.Max(h * 4 / 5 - mesajY, h / 8));
            _kapakTutar.Bounds = new Rectangle(0, _kapak.Height * 4 / 5, _kapak.Width, _kapak.Height / 5);
        };
        Controls.Add(_kapak);
        // Brought to the front so it hides the grid, footer and band while it is visible.
        _kapak.BringToFront();
    }

    public void SepetGoster(
        IReadOnlyList<SepetSatir> sepet,
        decimal brut,
        decimal net,
        Dictionary<string, decimal> kurlar)
    {
        // Stopping a pending thank-you timer keeps the welcome screen from replacing this sale six
        // seconds later. An empty cart shows the welcome screen.
        _tesekkurSaat.Stop();
        if (sepet.Count == 0)
        {
            Karsilama();
            return;
        }

        _kapak.Visible = false;
        _grid.Rows.Clear();
        foreach (var s in sepet)
        {
            // Negative quantities are return lines: they get the "[İADE]" prefix and a light red
            // colour.
            var i = _grid.Rows.Add(s.Miktar < 0 ? "[İADE] " + s.Adi : s.Adi, s.Miktar, s.BirimFiyat, s.Net);
            if (s.Miktar < 0)
                _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(252, 165, 165);
        }

        _grid.ClearSelection();
        // En son eklenen altta ve seçili; görünür olacak şekilde kaydırılır.
        _grid.Rows[_grid.Rows.Count - 1].Selected = true;
        _grid.FirstDisplayedScrollingRowIndex = _grid.Rows.Count - 1;
        // Signed sum, so returns lower the count and weighed items add fractions.
        var toplamMiktar = sepet.Sum(s => s.Miktar);
        var miktarOz = toplamMiktar.ToString("0.###", Tr) + " adet";
        // The subtotal is shown only when gross and net differ, for example after a discount.
        _kalem.Text = brut != net
            ? $"{sepet.Count} kalem   ·   {miktarOz}   ·   Ara Toplam {brut.ToString("N2", Tr)} ₺"
            : $"{sepet.Count} kalem   ·   {miktarOz}";
        _net.Text = net.ToString("N2", Tr) + " ₺";
        // Kur yoksa veya sıfırsa o döviz yazılmaz
        var parcalar = new List<string>();
        foreach (var (bw, simge) in new[] { ("USD", "$"), ("EUR", "€"), ("GBP", "£"), ("RUB", "₽") })
        {
            // Each amount is net divided by the rate. For example, net 340 with USD at 34 gives
            // "USD: $10,00". A zero or negative net, or a missing or zero rate, leaves that
            // currency out.
            if (net > 0 && kurlar.TryGetValue(bw, out var k) && k > 0)
                parcalar.Add($"{bw}: {simge}{(net / k).ToString("N2", Tr)}");
        }

        _doviz.Text = string.Join("      ", parcalar);
    }

    /// <summary>Masa/adisyon satışları için müşteri ekranı: masa no ile kalemler
    /// ve kalan tutar.</summary>
    public void SepetGosterAdisyon(
        string masaNo,
        IReadOnlyList<AdisyonSatir> satirlar,
        decimal kalan,
        Dictionary<string, decimal> kurlar)
    {
        // Follows SepetGoster, but the large figure is the remaining amount, the summary starts
        // with the table number when one is given, and no subtotal is shown.
        _tesekkurSaat.Stop();
        if (satirlar.Count == 0)
        {
            Karsilama();
            return;
        }

        _kapak.Visible = false;
        _grid.Rows.Clear();
        foreach (var s in satirlar)
        {
            var i = _grid.Rows.Add(s.Adet < 0 ? "[İADE] " + s.UrunAdi : s.UrunAdi, s.Adet, s.BirimFiyat, s.Tutar);
            if (s.Adet < 0)
                _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(252, 165, 165);
        }

        _grid.ClearSelection();
        _grid.Rows[_grid.Rows.Count - 1].Selected = true; // en son eklenen
        _grid.FirstDisplayedScrollingRowIndex = _grid.Rows.Count - 1;
        var toplamMiktar = satirlar.Sum(s => s.Adet);
        var miktarOz = toplamMiktar.ToString("0.###", Tr) + " adet";
        _kalem.Text = string.IsNullOrEmpty(masaNo)
            ? $"{satirlar.Count} kalem   ·   {miktarOz}"
            : $"Masa {masaNo}   ·   {satirlar.Count} kalem   ·   {miktarOz}";
        _net.Text = kalan.ToString("N2", Tr) + " ₺";
        var parcalar = new List<string>();
        foreach (var (bw, simge) in new[] { ("USD", "$"), ("EUR", "€"), ("GBP", "£"), ("RUB", "₽") })
        {
            // Conversions are based on the remaining amount, so a fully paid table shows no
            // currencies.
            if (kalan > 0 && kurlar.TryGetValue(bw, out var k) && k > 0)
                parcalar.Add($"{bw}: {simge}{(kalan / k).ToString("N2", Tr)}");
        }

        _doviz.Text = string.Join("      ", parcalar);
    }

    public void Tesekkur(decimal tutar)
    {
        // Parametredeki teşekkür mesajı + toplam tutar.
        _kapakMesaj.Text = ParamServis.Metin("Müşteri Ekranı Mesajı", "Teşekkür Ederiz, Yine Bekleriz...");
        // A total of zero or less leaves the amount line empty.
        _kapakTutar.Text = tutar > 0 ? "TOPLAM  " + tutar.ToString("N2", Tr) + " ₺" : "";
        _kapak.Visible = true;
        _tesekkurSaat.Stop();
        // Stop then Start restarts the six-second countdown even if it is already running. The
        // grid keeps its rows under the cover until the next cart call clears them.
        _tesekkurSaat.Start();
    }

    public void Karsilama()
    {
        // Clears the footer and shows the cover. The grid rows stay under the cover until the next
        // cart call rebuilds them.
        _tesekkurSaat.Stop();
        _kapakMesaj.Text = "Hoş Geldiniz";
        _kapakTutar.Text = "";
        _kapak.Visible = true;
        _kalem.Text = "";
        _net.Text = "";
        _doviz.Text = "";
    }

    /// <summary>Terazi ağırlığı — gösterge rengi her okumada değişir.</summary>
    public void TeraziGoster(decimal kg)
    {
        // Three decimals, Turkish culture: 1.25 shows as "1,250 kg".
        _teraziLbl.Text = kg.ToString("0.000", Tr) + " kg";
        // The colour alternates on every call, so a repeated identical reading still shows a
        // visible change.
        _teraziRenkToggle = !_teraziRenkToggle;
        _teraziLbl.BackColor = _teraziRenkToggle ? Tema.Vurgu : UiTema.Basari;
        if (!_teraziLbl.Visible)
            _teraziLbl.Visible = true;
    }

    /// <summary>
    /// Shared by all number formatting in this form, so amounts always use Turkish separators
    /// whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// First throws InvalidOperationException if no theme has the code "koyu".
    /// </summary>
    private static readonly TemaPaleti Tema = UiTema.Temalar.First(t => t.Kod == "koyu");
    /// <summary>
    /// Draws the whole top band in OnPaint from the properties set in UstPanelKur. The Hidden
    /// attribute keeps the designer from serializing them.
    /// </summary>
    private sealed class DegradePanel : Panel
    {
        /// <summary>Müşteri Ekranı üst bandı: uçtan uca degrade dolgu.</summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color UstRenk { get; set; }
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color AltRenk { get; set; }
        /// <summary>
        /// Colour of the 3 px line along the band's bottom edge.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color CizgiRenk { get; set; }
        /// <summary>Firma logosu; bandın solunda plaka içinde çizilir.</summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Image? FirmaLogo { get; set; }
        /// <summary>Firma logosu plakasının rengi (UstPanelKur'da ayarlanır).</summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color PlakaRenk { get; set; } = Color.White;
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public string Baslik { get; set; } = "";
        /// <summary>
        /// Double buffering avoids flicker while the gradient and images are redrawn.
        /// </summary>
        public DegradePanel() => DoubleBuffered = true;
        /// <summary>
        /// Paints back to front: gradient, then the emblem or title, then the firm logo on the
        /// left, then the bottom line.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Uçtan uca yatay degrade
            using (var fb = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, UstRenk, AltRenk, 0f))
            g.FillRectangle(fb, ClientRectangle);
            g.TextRenderingHint =
                System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            if (Amblem != null)
            {
                // Amblem: bandın ortasında beyaz plaka içinde, oranı korunarak.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                // Example for an 84 px band and a 2:1 emblem: h = 64 and plate width 128 + 28 =
                // 156. The inner area is 128×44, so dh = 64 is too tall and the emblem is fitted
                // to 88×44, centred.
                var h = Height - 20;
                var w = (int)(h * ((float)Amblem.Width / Amblem.Height)) + 28;
                var plaka = new Rectangle((Width - w) / 2, 10, w, h);
                using (var yp = UiTema.YuvarlakYol(plaka, 12))
                    g.FillPath(Brushes.White, yp);
                var inner = Rectangle.Inflate(plaka, -14, -10);
                var oran = (float)Amblem.Width / Amblem.Height;
                var dw = inner.Width;
                var dh = (int)(dw / oran);
                // Fits the image inside the inner rectangle at its own aspect ratio, shrinking by
                // width first and then by height.
                if (dh > inner.Height) { dh = inner.Height; dw = (int)(dh * oran); }
                g.InterpolationMode =
                    System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(Amblem,
                    inner.X + (inner.Width - dw) / 2,
                    inner.Y + (inner.Height - dh) / 2, dw, dh);
            }
            else
            {
                // Amblem yüklenemezse (kaynak eksik) yazılı Baslik fallback'i
                using var font = new Font("Segoe UI", 26, FontStyle.Bold);
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                };
                g.DrawString(Baslik, font, Brushes.White, ClientRectangle, format);
            }
            // Firma logosu yüklendiyse bandın sol tarafında plaka içinde gösterilir.
            if (FirmaLogo != null)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode =
                    System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                var h = Height - 20;
                var oran = (float)FirmaLogo.Width / FirmaLogo.Height;
                // The plate is capped at a quarter of the band width. For example, a 3:1 logo in a
                // 1920 px band gives min(480, 192 + 24) = 216.
                var w = Math.Min(Width / 4, (int)(h * oran) + 24);
                var plaka = new Rectangle(24, 10, w, h);
                using (var yp = UiTema.YuvarlakYol(plaka, 12))
                using (var zemin = new SolidBrush(PlakaRenk)) g.FillPath(zemin, yp);
                var inner = Rectangle.Inflate(plaka, -12, -8);
                var dw = inner.Width;
                var dh = (int)(dw / oran);
                if (dh > inner.Height) { dh = inner.Height; dw = (int)(dh * oran); }
                g.DrawImage(FirmaLogo,
                    inner.X + (inner.Width - dw) / 2,
                    inner.Y + (inner.Height - dh) / 2, dw, dh);
            }
            using var cizgi = new Pen(CizgiRenk, 3);
            // Drawn on the last pixel row, over anything painted earlier.
            g.DrawLine(cizgi, 0, Height - 1, Width, Height - 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the timer and this form's own logo. The static emblem is shared and is not
        // released here.
        if (disposing)
        {
            _tesekkurSaat.Dispose();
            _logo?.Dispose();
        }

        base.Dispose(disposing);
    }
}
