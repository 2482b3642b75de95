/*
 * Shows a login dialog that restores remembered values when it loads and reads them from Ayarlar.
 * It fills the firm combo from a history string of firm codes joined by '|', restores the last
 * firm and, if the flag is "1", the user code, then focuses the next empty field. The login
 * button, or Enter via AcceptButton, runs GirisYapAsync. That method calls AuthService.GirisYap
 * off the UI thread. On success it saves the remembered values, shows any license notices and
 * closes with DialogResult.OK; on failure it shows the message in the status label. The nested
 * MarkaPanel paints the left brand area with the logo, or with a badge if no logo loads.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

// Giriş ekranı. Form açılışında "Beni hatırla" ile hatırlanan firma/kullanıcı doldurulur.
// Firma kodu alanı dropdown — daha önce girilen kodlar listede görünür.
public sealed class LoginForm : Form
{
    /// <summary>
    /// Cap on stored firm codes; after inserting a ninth code, RemoveRange(8, 1) drops the oldest
    /// one at the end.
    /// </summary>
    private const int FirmaGecmisMax = 8;
    /// <summary>
    /// Created on the first keyboard-button click and then reused for every text box.
    /// </summary>
    private DokunmatikKlavye? _klavye;
    /// <summary>
    /// Editable, so any code can be typed; autocomplete suggests only from Items, which hold just
    /// the stored history.
    /// </summary>
    private readonly ComboBox _firma = new()
    {
        DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 12f),
        BackColor = UiTema.KutuZemin, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    private readonly TextBox _kod = Alan(""), _sifre = Alan("");
    private readonly CheckBox _beniHatirla = new();
    /// <summary>
    /// Its value is passed as the last argument to AuthService.GirisYap.
    /// </summary>
    private readonly CheckBox _online = new();
    private readonly Button _giris = new();
    /// <summary>
    /// Shows failure text; it is cleared at the start of each attempt.
    /// </summary>
    private readonly Label _durum = new();

    public LoginForm()
    {
        Text = "CyvoDor — Giriş"; Icon = UiTema.UygulamaSimgesi; StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(780, 486); Font = new Font("Segoe UI", 10f); BackColor = UiTema.Panel;
        _sifre.UseSystemPasswordChar = true;
        // WinForms docks in reverse z-order, so the left panel added after the fill panel is laid
        // out first and keeps its 300 px, and the fill panel takes the rest.
        Controls.Add(SagPanel());
        Controls.Add(SolPanel());
        AcceptButton = _giris;
        // Remembered values are read from settings each time the form loads.
        Load += (_, _) => HatirlananlariYukle();
    }

    // "Beni hatırla" geçmişi: firma kodları + son kullanıcı — ayarlardan doldur.
    private void HatirlananlariYukle()
    {
        // Cleared first so that loading again does not duplicate entries.
        _firma.Items.Clear();
        foreach (var f in FirmaGecmisiOku())
            _firma.Items.Add(f);
        var son = Ayarlar.Al("LoginFirmaKodu");
        if (!string.IsNullOrWhiteSpace(son))
            _firma.Text = son;
        // Only the exact string "1" restores the user code and ticks the box.
        if (Ayarlar.Al("LoginBeniHatirla") == "1")
        {
            var kod = Ayarlar.Al("LoginKullaniciKodu");
            if (!string.IsNullOrWhiteSpace(kod))
                _kod.Text = kod;
            _beniHatirla.Checked = true;
        }
        // If a user code was restored, focus goes to the password; otherwise it goes to the user
        // code.
        ActiveControl = _kod.Text.Trim().Length > 0 ? _sifre : _kod;
    }

    /// <summary>
    /// Called only after a successful login; the firm code and its history are always saved, but
    /// the user code is kept only while the box is ticked.
    /// </summary>
    private void HatirlaKaydet(string firma, string kod)
    {
        Ayarlar.Yaz("LoginFirmaKodu", firma.Trim());
        FirmaGecmisineEkle(firma);
        if (_beniHatirla.Checked)
        {
            Ayarlar.Yaz("LoginBeniHatirla", "1");
            Ayarlar.Yaz("LoginKullaniciKodu", kod.Trim());
        }
        else
        {
            Ayarlar.Yaz("LoginBeniHatirla", "0");
            // Unticking stores an empty code, so the next load leaves the field blank.
            Ayarlar.Yaz("LoginKullaniciKodu", "");
        }
    }

    /// <summary>
    /// Returns codes in stored order, newest first; RemoveEmptyEntries turns "A||B" into [A, B],
    /// and a blank setting gives an empty list.
    /// </summary>
    private static List<string> FirmaGecmisiOku()
    {
        var saklı = Ayarlar.Al("LoginFirmaKoduGecmis");
        return string.IsNullOrWhiteSpace(saklı)
            ? new List<string>()
            : saklı.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Moves a code to the front without duplicates, e.g. history "B|a|C" plus " A " becomes
    /// "A|B|C".
    /// </summary>
    private static void FirmaGecmisineEkle(string firma)
    {
        firma = firma.Trim();
        if (firma.Length == 0)
            return;
        var liste = FirmaGecmisiOku();
        // Case-insensitive removal, so the newly typed spelling replaces the older one.
        liste.RemoveAll(x => string.Equals(x, firma, StringComparison.OrdinalIgnoreCase));
        liste.Insert(0, firma);
        if (liste.Count > FirmaGecmisMax)
            liste.RemoveRange(FirmaGecmisMax, liste.Count - FirmaGecmisMax);
        Ayarlar.Yaz("LoginFirmaKoduGecmis", string.Join("|", liste));
    }

    /// <summary>
    /// Clears only the stored history and the dropdown items; the typed text and the LoginFirmaKodu
    /// setting stay.
    /// </summary>
    private void FirmaGecmisiTemizle()
    {
        if (!Mesaj.Onay(this, "Firma kodu geçmişi temizlensin mi?", "Geçmişi Temizle"))
            return;
        Ayarlar.Yaz("LoginFirmaKoduGecmis", "");
        _firma.Items.Clear();
    }

    // ---- Sol marka paneli ----
    private Panel SolPanel()
    {
        return new MarkaPanel { Dock = DockStyle.Left, Width = 300 };
    }

    // ---- Sağ: giriş formu ----
    private Panel SagPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(48, 0, 48, 0) };
        var baslik = new Label { Text = "Giriş Yap", ForeColor = UiTema.Metin, AutoSize = true, Font = new Font("Segoe UI", 20f, FontStyle.Bold), Location = new Point(48, 56) };
        var alt = new Label { Text = "Devam etmek için bilgilerinizi girin", ForeColor = UiTema.MetinSoluk, AutoSize = true, Font = new Font("Segoe UI", 9.5f), Location = new Point(50, 100) };
        panel.Controls.Add(baslik);
        panel.Controls.Add(alt);
        var uzakFont = new Font("Segoe UI", 8.5f, FontStyle.Underline);
        // Measuring the text lets its right edge end at x=432, the right edge of the fields and
        // the button (48 + 384).
        var uzakGen = TextRenderer.MeasureText("Uzak Yardım", uzakFont).Width;
        var uzakYardim = new Label { Text = "Uzak Yardım", AutoSize = true, Cursor = Cursors.Hand, ForeColor = UiTema.MetinSoluk, Font = uzakFont, Location = new Point(432 - uzakGen, 66) };
        // Disabled while the call runs so it cannot start twice; the callback writes progress text
        // into the label, and the original text comes back afterwards.
        uzakYardim.Click += async (_, _) => { uzakYardim.Enabled = false; await AnaForm.UzakYardimAc(this, t => uzakYardim.Text = t); uzakYardim.Text = "Uzak Yardım"; uzakYardim.Enabled = true; };
        panel.Controls.Add(uzakYardim);

        // Rows sit 68 px apart, each with its label at y and its input at y + 22.
        YerlestirFirma(panel, 132);
        Yerlestir(panel, "Kullanıcı Kodu", _kod, 200);
        Yerlestir(panel, "Şifre", _sifre, 268);

        _beniHatirla.Text = "Beni hatırla"; _beniHatirla.AutoSize = true; _beniHatirla.ForeColor = UiTema.Metin;
        _beniHatirla.Font = new Font("Segoe UI", 9f); _beniHatirla.Location = new Point(48, 332);
        _beniHatirla.Cursor = Cursors.Hand;
        panel.Controls.Add(_beniHatirla);

        _online.Text = "Online giriş (lisans / senkron)"; _online.AutoSize = true; _online.ForeColor = UiTema.MetinSoluk;
        _online.Font = new Font("Segoe UI", 9f); _online.Location = new Point(180, 332);
        _online.Cursor = Cursors.Hand;
        panel.Controls.Add(_online);

        _giris.Text = "Giriş  →"; _giris.FlatStyle = FlatStyle.Flat; _giris.ForeColor = Color.White; _giris.BackColor = UiTema.Vurgu;
        // A width of 384 spans the 336 px field, an 8 px gap and the 40 px side button.
        _giris.Font = new Font("Segoe UI", 11f, FontStyle.Bold); _giris.Size = new Size(384, 44); _giris.Location = new Point(48, 366);
        _giris.Cursor = Cursors.Hand;
        _giris.FlatAppearance.BorderSize = 0; _giris.FlatAppearance.MouseOverBackColor = UiTema.VurguKoyu;
        _giris.Click += async (_, _) => await GirisYapAsync();
        panel.Controls.Add(_giris);

        _durum.ForeColor = Color.Firebrick; _durum.AutoSize = false;
        _durum.TextAlign = ContentAlignment.MiddleCenter;
        _durum.Location = new Point(48, 420); _durum.Size = new Size(384, 30);
        panel.Controls.Add(_durum);
        return panel;
    }

    /// <summary>
    /// Same layout as Yerlestir, but the side button clears the firm history instead of opening the
    /// keyboard.
    /// </summary>
    private void YerlestirFirma(Panel p, int y)
    {
        var et = new Label { Text = "Firma Kodu", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(50, y) };
        _firma.Location = new Point(48, y + 22); _firma.Size = new Size(336, 32);
        var gecmisBtn = new Button { Text = "✕", Font = new Font("Segoe UI Symbol", 12f), Size = new Size(40, 32), Location = new Point(392, y + 22),
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.Metin, Cursor = Cursors.Hand, TabStop = false };
        gecmisBtn.FlatAppearance.BorderColor = UiTema.Cizgi;
        new ToolTip().SetToolTip(gecmisBtn, "Firma kodu geçmişini temizle");
        gecmisBtn.Click += (_, _) => FirmaGecmisiTemizle();

        p.Controls.Add(et);
        p.Controls.Add(_firma);
        p.Controls.Add(gecmisBtn);
    }

    private void Yerlestir(Panel p, string etiket, TextBox tb, int y)
    {
        var et = new Label { Text = etiket, AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(50, y) };
        tb.Location = new Point(48, y + 22); tb.Size = new Size(336, 32);
        var klavyeBtn = new Button { Text = "⌨", Font = new Font("Segoe UI Symbol", 14f), Size = new Size(40, 32), Location = new Point(392, y + 22),
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.Metin, Cursor = Cursors.Hand, TabStop = false };
        klavyeBtn.FlatAppearance.BorderColor = UiTema.Cizgi;
        // The lambda captures this row's text box, so each button types into its own field.
        klavyeBtn.Click += (_, _) => KlavyeAc(tb);

        p.Controls.Add(et);
        p.Controls.Add(tb);
        p.Controls.Add(klavyeBtn);
    }

    private void KlavyeAc(TextBox hedef)
    {
        _klavye ??= new DokunmatikKlavye();
        _klavye.Goster(hedef, this);
    }

    private static TextBox Alan(string metin) =>
        new() { Text = metin, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f), BackColor = UiTema.KutuZemin };

    private async Task GirisYapAsync()
    {
        _durum.Text = "";
        // Disabled until the finally block, which blocks a second submit while one is running.
        _giris.Enabled = false;
        _giris.Text = "Bağlanılıyor…";
        UseWaitCursor = true;
        GirisSonuc sonuc;
        try
        {
            // Field values are read here on the UI thread, because WinForms controls must not be
            // touched from the Task.Run worker.
            var firma = _firma.Text;
            var kod = _kod.Text;
            var sifre = _sifre.Text;
            var online = _online.Checked;
            // Runs the login call on the thread pool so the form keeps repainting while it waits.
            sonuc = await Task.Run(() => AuthService.GirisYap(firma, kod, sifre, online));
            if (sonuc.Basarili)
            {
                HatirlaKaydet(firma, kod);
                var lis = sonuc.Lisans;
                // The null-conditional check means a missing license object shows no warning.
                if (lis?.Durum == LisansDurum.Uyari)
                {
                    // A demo license reports DemoBitis and a regular one reports Bitis, both
                    // formatted as dd.MM.yyyy with the days left.
                    var mesaj = lis.DemoMu
                        ? $"Demo süreniz bitmesine {lis.GunKalan} gün kaldı.\nBitiş: {lis.DemoBitis:dd.MM.yyyy}\n\nSüre bitiminde giriş için lisans satın almanız gerekir."
                        : $"Lisansınızın bitmesine {lis.GunKalan} gün kaldı.\nBitiş: {lis.Bitis:dd.MM.yyyy}";
                    Mesaj.Goster(this, mesaj, lis.DemoMu ? "Demo Uyarısı" : "Lisans Uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Shown apart from the Uyari check, so it can follow the warning dialog.
                if (lis != null && !string.IsNullOrWhiteSpace(lis.UyariMesaji))
                    Mesaj.Goster(this, lis.UyariMesaji, "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);

                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The ?? false treats a missing license as not blocked, so the general failure
                // branch handles it.
                if (sonuc.Lisans?.GirisEngelli ?? false)
                {
                    Mesaj.Goster(this, sonuc.Mesaj, "Lisans", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _durum.Text = "⚠  Giriş engellendi (lisans).";
                }
                else
                {
                    _durum.Text = "⚠  " + sonuc.Mesaj;
                    // Selecting the password lets the user retype it at once.
                    _sifre.SelectAll();
                    _sifre.Focus();
                }
            }
        }
        finally
        {
            // Restores the button even if GirisYap throws; after a successful Close this still
            // runs on the closed form.
            UseWaitCursor = false;
            _giris.Enabled = true;
            _giris.Text = "Giriş  →";
        }
    }

    // Sol koyu panel: gradyan zemin üzerine marka metni. Logo varsa beyaz yuvarlak zemin üstüne çizilir;
    // resim yoksa "N"/🛒 sembolüne düşer.
    private sealed class MarkaPanel : Panel
    {
        /// <summary>
        /// Static, so the resource is loaded once and shared by every instance.
        /// </summary>
        private static readonly Image? Logo = LogoYukle();

        private static Image? LogoYukle()
        {
            try
            {
                using var stream = typeof(LoginForm).Assembly.GetManifestResourceStream("logo1.png");
                return stream == null ? null : Image.FromStream(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Double buffering lets the gradient and text repaint without visible flicker.
        /// </summary>
        public MarkaPanel() => DoubleBuffered = true;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var zemin = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, UiTema.MarkaKoyu, UiTema.Marka, 60f))
                g.FillRectangle(zemin, ClientRectangle);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int yazıY;
            if (Logo != null)
            {
                // Görseli beyaz yuvarlak zeminin içine en-boy oranı korunarak sığdır
                var alan = new Rectangle(24, 60, Width - 48, 96);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var yol = UiTema.YuvarlakYol(alan, 14))
                    g.FillPath(Brushes.White, yol);
                // For a 300 px panel, alan is 252x96 and this inset leaves a 220x68 area for the
                // image.
                var iç = Rectangle.Inflate(alan, -16, -14);
                var oran = (float)Logo.Width / Logo.Height;
                // The image is first fitted to the full width; e.g. a 400x100 logo (ratio 4)
                // becomes 220x55, which fits.
                int cizW = iç.Width, cizH = (int)(cizW / oran);
                // Too tall, so fit the height instead: a square logo would give 220 high, which is
                // clamped to 68x68.
                if (cizH > iç.Height)
                {
                    cizH = iç.Height;
                    cizW = (int)(cizH * oran);
                }
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Centres the scaled image in the inset area.
                g.DrawImage(Logo, iç.X + (iç.Width - cizW) / 2, iç.Y + (iç.Height - cizH) / 2, cizW, cizH);
                // Text starts 26 px below the white box: 60 + 96 + 26 = 182.
                yazıY = alan.Bottom + 26;
            }
            else
            {
                // Resim bulunamadıysa rozet + sembol
                var rozet = new Rectangle(32, 96, 56, 56);
                using (var yol = UiTema.YuvarlakYol(rozet, 14))
                using (var dolgu = new SolidBrush(UiTema.Vurgu))
                    g.FillPath(dolgu, yol);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var harf = UiTema.EmojiFontVarMi ? new Font("Segoe UI Emoji", 20f) : new Font("Segoe UI", 18f, FontStyle.Bold))
                    g.DrawString(UiTema.EmojiFontVarMi ? "🛒" : "N", harf, Brushes.White, rozet, sf);
                // Fixed start just below the badge, which ends at 152.
                yazıY = 168;
            }

            // With a logo the title is centred at Width/2; without one it is left-aligned at x=30
            // beside the badge layout.
            if (Logo != null)
            {
                using var sf = new StringFormat { Alignment = StringAlignment.Center };
                using (var baslik = new Font("Segoe UI", 24f, FontStyle.Bold))
                    g.DrawString("CyvoDor", baslik, Brushes.White, Width / 2f, yazıY, sf);
                using (var alt = new Font("Segoe UI", 10.5f))
                using (var s = new SolidBrush(Color.FromArgb(148, 163, 184)))
                    g.DrawString("Ticari Otomasyon Sistemi", alt, s, Width / 2f, yazıY + 46, sf);
            }
            else
            {
                using (var baslik = new Font("Segoe UI", 24f, FontStyle.Bold))
                    g.DrawString("CyvoDor", baslik, Brushes.White, 30, (float)yazıY);
                using (var alt = new Font("Segoe UI", 10.5f))
                using (var s = new SolidBrush(Color.FromArgb(148, 163, 184)))
                    g.DrawString("Ticari Otomasyon Sistemi", alt, s, 34, yazıY + 46);
            }
            // Footer text is drawn 42 px above the bottom edge in both layouts.
            using (var versiyon = new Font("Segoe UI", 9f))
            using (var s = new SolidBrush(Color.FromArgb(100, 116, 139)))
                g.DrawString("Nova ERP Cloud v2.86", versiyon, s, 34, Height - 42);
            // ayırıcı çizgi
            using var ayraç = new SolidBrush(UiTema.Vurgu);
            // A 3 px accent strip along the right edge separates this panel from the form area.
            g.FillRectangle(ayraç, Width - 3, 0, 3, Height);
        }
    }
}
