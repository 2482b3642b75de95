/*
 * Static WinForms styling kit. It keeps a fixed list of colour palettes, lazily picks the active
 * one from the "Tema" setting, and exposes that palette's colours as static properties. The grid,
 * title-bar and hint helpers read those properties at the moment they style a control. It also
 * lazily loads the application icon and two embedded images, and offers colour parsing and mixing,
 * rounded shapes, a shared font cache and control disposal. Nothing in this class clears the
 * cached palette, so a changed setting is not reflected once the palette has been read, and
 * controls styled earlier keep their old colours.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Data;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;

namespace ElmeMex.Masaustu.Forms
{
    // =====================================================================
    // UI kit
    // =====================================================================
    public static class UiTema
    {
        // ----------- Aktif tema (Ayarlar -> UI -> Tema) -----------
        /// <summary>Kurulu temalar. Yeni tema eklemek = bir satır daha.</summary>
        public static readonly TemaPaleti[] Temalar = new[]
        {
            new TemaPaleti("acik", "Açık", "Beyaz & gri — standart",
                Color.FromArgb(238,242,247), Color.White,
                Color.FromArgb(30,41,59), Color.FromArgb(15,23,42),
                Color.FromArgb(37,99,235), Color.FromArgb(29,78,216),
                Color.FromArgb(30,41,59), Color.FromArgb(100,116,139),
                Color.FromArgb(203,213,225), Color.FromArgb(248,250,252),
                Color.FromArgb(226,232,240), Color.FromArgb(30,41,59),
                Color.FromArgb(246,249,252)),
            new TemaPaleti("koyu", "Koyu", "Siyah tonlar — gece modu",
                Color.FromArgb(15,23,42), Color.FromArgb(30,41,59),
                Color.FromArgb(2,6,23), Color.FromArgb(7,11,25),
                Color.FromArgb(59,130,246), Color.FromArgb(37,99,235),
                Color.FromArgb(226,232,240), Color.FromArgb(148,163,184),
                Color.FromArgb(51,65,85), Color.FromArgb(226,232,240),
                Color.FromArgb(71,85,105), Color.FromArgb(226,232,240),
                Color.FromArgb(36,48,68)),
            new TemaPaleti("kurumsal", "Kurumsal", "Derin mavi — ofis modu",
                Color.FromArgb(11,38,61), Color.FromArgb(16,52,84),
                Color.FromArgb(8,28,46), Color.FromArgb(5,19,32),
                Color.FromArgb(56,152,236), Color.FromArgb(37,120,200),
                Color.FromArgb(222,236,248), Color.FromArgb(146,180,208),
                Color.FromArgb(35,84,124), Color.FromArgb(224,236,247),
                Color.FromArgb(35,84,124), Color.FromArgb(222,236,248),
                Color.FromArgb(14,47,76)),
            new TemaPaleti("kirmizi", "Kırmızı", "Ateş kırmızı — canlı POS",
                Color.FromArgb(15,23,42), Color.FromArgb(30,41,59),
                Color.FromArgb(153,27,27), Color.FromArgb(127,29,29),
                Color.FromArgb(225,29,72), Color.FromArgb(190,18,60),
                Color.FromArgb(226,232,240), Color.FromArgb(148,163,184),
                Color.FromArgb(51,65,85), Color.FromArgb(226,232,240),
                Color.FromArgb(71,85,105), Color.FromArgb(226,232,240),
                Color.FromArgb(36,48,68)),
        };

        /// <summary>
        /// Stays null until the first read of Aktif. After that it holds the chosen palette for the
        /// rest of the process.
        /// </summary>
        private static TemaPaleti? _aktif;

        /// <summary>Aktif tema. Ayarlar -> UI -> Tema kaydediliyor.</summary>
        public static TemaPaleti Aktif
        {
            get
            {
                if (_aktif == null)
                {
                    // The stored code is matched case-insensitively against each palette's Kod.
                    // Any code that matches no palette, including null, falls back to Temalar[0],
                    // the "acik" palette.
                    string kod = Ayarlar.Al("Tema");
                    _aktif = Temalar.FirstOrDefault(t => t.Kod.Equals(kod, StringComparison.OrdinalIgnoreCase))
                             ?? Temalar[0];
                }
                return _aktif;
            }
        }

        // aktif temadan türeyen renkler (eski alan adlarıyla geriye dönük)
        public static Color Arkaplan => Aktif.Arkaplan;
        /// <summary>
        /// Each of these properties goes through Aktif on every access, so they always return
        /// colours from the cached palette.
        /// </summary>
        public static Color Panel => Aktif.Panel;
        public static Color Marka => Aktif.Marka;
        public static Color MarkaKoyu => Aktif.MarkaKoyu;
        public static Color Vurgu => Aktif.Vurgu;
        public static Color VurguKoyu => Aktif.VurguKoyu;
        public static Color Metin => Aktif.Metin;
        public static Color MetinSoluk => Aktif.MetinSoluk;
        public static Color Cizgi => Aktif.Cizgi;
        public static Color KutuZemin => Aktif.KutuZemin;
        public static Color GriButon => Aktif.GriButon;
        public static Color GriButonMetin => Aktif.GriButonMetin;
        public static Color Zebra => Aktif.Zebra;

        // aksiyon renkleri
        public static readonly Color Tus = Color.FromArgb(241, 245, 249);
        /// <summary>
        /// These action colours are fixed and are the same under every palette.
        /// </summary>
        public static readonly Color TusMetin = Color.FromArgb(30, 41, 59);
        public static readonly Color Basari = Color.FromArgb(22, 163, 74);
        public static readonly Color BasariKoyu = Color.FromArgb(21, 128, 61);
        public static readonly Color Tehlike = Color.FromArgb(220, 38, 38);
        public static readonly Color TehlikeKoyu = Color.FromArgb(185, 28, 28);
        public static readonly Color Uyari = Color.FromArgb(202, 138, 4);
        public static readonly Color Mor = Color.FromArgb(147, 51, 234);

        // Segoe UI Emoji kurulu mu?
        public static readonly bool EmojiFontVarMi = new System.Drawing.Text.InstalledFontCollection().Families
            .Any(f => f.Name.Equals("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase));

        // ----------- Uygulama simgesi + amblem -----------
        private static Icon? _uygulamaSimgesi;
        /// <summary>
        /// A failed extraction is swallowed and the field stays null. No flag records the attempt,
        /// so the next read tries again, unlike Amblem and Logo.
        /// </summary>
        public static Icon UygulamaSimgesi
        {
            get
            {
                if (_uygulamaSimgesi == null)
                {
                    try { _uygulamaSimgesi = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                }
                return _uygulamaSimgesi;
            }
        }

        // novaicon.png gömülü kaynak — açılış ekranı markası
        private static Image? _amblem;
        /// <summary>
        /// This flag makes the resource load happen at most once. A missing resource or a load
        /// error leaves Amblem null for good.
        /// </summary>
        private static bool _amblemDenendi;
        public static Image? Amblem
        {
            get
            {
                if (!_amblemDenendi)
                {
                    _amblemDenendi = true;
                    try
                    {
                        // The name must match the manifest resource name exactly.
                        // GetManifestResourceStream returns null when no resource has that name.
                        using var stream = typeof(UiTema).Assembly.GetManifestResourceStream("novaicon.png");
                        // Image.FromStream needs its stream to stay open for the image's lifetime.
                        // Copying into a new Bitmap lets both the stream and the temporary image
                        // be disposed here.
                        if (stream != null) using (var tmp = Image.FromStream(stream)) _amblem = new Bitmap(tmp);
                    }
                    catch { }
                }
                return _amblem;
            }
        }

        // logo1.png gömülü kaynak — arama ekranı ve giriş ekranı logosu
        private static Image? _logo;
        /// <summary>
        /// This is the same load-once pattern as Amblem, but for the logo resource.
        /// </summary>
        private static bool _logoDenendi;
        public static Image? Logo
        {
            get
            {
                if (!_logoDenendi)
                {
                    _logoDenendi = true;
                    try
                    {
                        using var stream = typeof(UiTema).Assembly.GetManifestResourceStream("logo1.png");
                        if (stream != null) using (var tmp = Image.FromStream(stream)) _logo = new Bitmap(tmp);
                    }
                    catch { }
                }
                return _logo;
            }
        }

        // ----------- Hex -> renk -----------
        public static Color? RenkCoz(string hex)
        {
            // Parses an RRGGBB colour, with or without leading '#' characters, into an opaque
            // Color. Example: "#1E293B" gives h = "1E293B", rgb = 0x1E293B, and the colour R 30, G
            // 41, B 59.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string h = hex.Trim().TrimStart('#');
            // Only exactly six hex digits are accepted. Three-digit shorthand and eight-digit
            // values with alpha return null.
            if (h.Length != 6) return null;
            if (!int.TryParse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int rgb)) return null;
            return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }

        public static Color Karistir(Color a, Color b, float t)
        {
            // Linear interpolation per channel, with the fractional part dropped by the int cast.
            // Clamping t keeps every channel between the two inputs. Example: Karistir((30,41,59),
            // White, 0.14f) gives R = 30 + 225×0.14 = 61.5 → 61, G = 70.96 → 70, B = 86.44 → 86.
            t = Math.Clamp(t, 0f, 1f);
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Subtracts m from each channel and floors at zero. Example: (37,99,235) with m = 40 gives
        /// (0,59,195). The result is always opaque.
        /// </summary>
        public static Color Koyult(Color c, int m) =>
            Color.FromArgb(Math.Max(0, c.R - m), Math.Max(0, c.G - m), Math.Max(0, c.B - m));

        /// <summary>Kaç... / DB / API / KDV / DEP / CH7710 -> ikon metni (iki harf).</summary>
        public static string IkonKisaltma(string baslik)
        {
            // Splits on spaces, slashes and parentheses. Two or more words give the first letters
            // of the first two words, as in "Kaç Adet" → "KA". One word gives its first two
            // characters, as in "CH7710" → "CH". Only separators or an empty string give "?".
            var kelimeler = baslik.Split(new[] { ' ', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            if (kelimeler.Length >= 2)
                return (kelimeler[0][0].ToString() + kelimeler[1][0]).ToUpperInvariant();
            if (kelimeler.Length == 1)
                return kelimeler[0].Length >= 2 ? kelimeler[0][..2].ToUpperInvariant() : kelimeler[0].ToUpperInvariant();
            return "?";
        }

        // ----------- Şekil yardımcıları -----------
        public static System.Drawing.Drawing2D.GraphicsPath YuvarlakYol(Rectangle r, int yaricap)
        {
            // c is the corner diameter. A radius of zero or less yields a plain rectangle.
            int c = yaricap * 2;
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            if (c <= 0) { p.AddRectangle(r); return p; }
            // The arcs run clockwise from the top-left corner, each sweeping 90°. GraphicsPath
            // joins consecutive arcs with straight edges, and CloseFigure adds the last one.
            p.AddArc(r.X, r.Y, c, c, 180, 90);
            p.AddArc(r.Right - c, r.Y, c, c, 270, 90);
            p.AddArc(r.Right - c, r.Bottom - c, c, c, 0, 90);
            p.AddArc(r.X, r.Bottom - c, c, c, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// The region is built from the control's current size. It does not follow later resizes,
        /// so call this again after the size changes.
        /// </summary>
        public static void YuvarlaKose(Control c, int yaricap)
        {
            var r = new Rectangle(0, 0, c.Width, c.Height);
            c.Region = new Region(YuvarlakYol(r, yaricap));
        }

        /// <summary>Form üstüne sabit başlık barı koyar.</summary>
        public static Panel BaslikBar(Form form, string baslik, int yukseklik = 48, Action? kapatTikla = null)
        {
            // The bar takes the Marka colour current at call time. The method does not add the
            // panel to the form, so the caller must add the returned panel. The form is used only
            // to close it. The label top is (48 − 26) / 2 = 11 for the default height, with a
            // floor of 2 for short bars.
            var p = new Panel { Dock = DockStyle.Top, Height = yukseklik, BackColor = Marka };
            p.Controls.Add(new Label
            {
                Text = baslik, ForeColor = Color.White, AutoSize = true,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                Location = new Point(16, Math.Max(2, (yukseklik - 26) / 2))
            });
            // The button is lightened 14% toward white so that it stands out on the Marka
            // background.
            PosButton kapat = new PosButton
            {
                Text = "Kapat",
                Renk = Karistir(Marka, Color.White, 0.14f),
                Size = new Size(90, 34),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // A supplied kapatTikla fully replaces closing. The callback must close the form
            // itself if that is wanted.
            kapat.Click += (_, _) =>
            {
                if (kapatTikla != null) kapatTikla();
                else form.Close();
            };
            p.Controls.Add(kapat);
            // Places the 90-wide button 16 px from the right edge, since 106 = 90 + 16. With the
            // default height its top is (48 − 34) / 2 = 7. This runs on every Resize because the
            // docked panel's final width is not known at creation.
            void Yer() => kapat.Location = new Point(p.Width - 106, Math.Max(2, (yukseklik - 34) / 2));
            p.Resize += (_, _) => Yer();
            Yer();
            return p;
        }

        // ----------- Izgara: ortak stil katmanı -----------
        public static void IzgaraTema(DataGridView g)
        {
            // Sets colours only, so it can be re-applied to a grid that is already laid out.
            // Header text is white on Marka, and selected rows are white on Vurgu.
            g.BackgroundColor = Panel;
            g.GridColor = Cizgi;
            g.ColumnHeadersDefaultCellStyle.BackColor = Marka;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.DefaultCellStyle.BackColor = Panel;
            g.DefaultCellStyle.ForeColor = Metin;
            g.DefaultCellStyle.SelectionBackColor = Vurgu;
            g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.AlternatingRowsDefaultCellStyle.BackColor = Zebra;
            g.AlternatingRowsDefaultCellStyle.ForeColor = Metin;
        }

        /// <summary>Tüm gridlere aynı okunaklı hissi veren tema.</summary>
        public static void IzgaraStil(DataGridView g)
        {
            // Colours first, then layout and behaviour. The grid becomes read-only, single-row
            // selection, with no user-added or user-deleted rows.
            IzgaraTema(g);
            g.BorderStyle = BorderStyle.None;
            // WinForms ignores the header BackColor set in IzgaraTema while header visual styles
            // are enabled.
            g.EnableHeadersVisualStyles = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.AllowUserToResizeColumns = false;
            g.RowHeadersVisible = false;
            g.ReadOnly = true;
            g.MultiSelect = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            g.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.RowTemplate.Height = 34;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.Font = new Font("Segoe UI", 10.5f);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        }

        // ----------- Font önbellekleme -----------
        //
        // Tooltip / label / liste satırı gibi sık tekrar kurdığımız font'lar için paylaşımlı cache.
        private static readonly Dictionary<(string aile, float boyut, FontStyle stil), Font> _fontOnbellek = new();
        /// <summary>
        /// Fonts are shared per (family, size, style) key, so callers must not dispose a returned
        /// Font because other controls may hold the same instance. The default style is Bold.
        /// </summary>
        public static Font FontAl(float boyut, FontStyle stil = FontStyle.Bold, string aile = "Segoe UI")
        {
            var anahtar = (aile, boyut, stil);
            if (!_fontOnbellek.TryGetValue(anahtar, out Font f))
                _fontOnbellek[anahtar] = f = new Font(aile, boyut, stil);
            return f;
        }

        // ----------- Boş metin kutusunda soluk ipucu -----------
        //
        // .NET Framework'ün TextBox'ında PlaceholderText yok: kutu boş ve odak dışındayken içinde soluk ipucu gösterilir.
        public static void Ipucu(TextBox t, string metin)
        {
            // The label sits inside the TextBox at (2,1) and copies its BackColor once.
            // UseMnemonic is false so that '&' in the hint shows literally, and a click on the
            // label forwards focus to the box.
            var l = new Label { Text = metin, AutoSize = true, ForeColor = MetinSoluk, BackColor = t.BackColor, Location = new Point(2, 1), Cursor = Cursors.IBeam, UseMnemonic = false, Font = t.Font };
            l.Click += (_, _) => t.Focus();
            // The hint is shown only while the box is empty and not focused. The three handlers
            // below re-check this on each change that affects it.
            void Guncelle() => l.Visible = t.TextLength == 0 && !t.Focused;
            t.TextChanged += (_, _) => Guncelle();
            t.GotFocus += (_, _) => Guncelle();
            t.LostFocus += (_, _) => Guncelle();
            // The hint follows font changes. Later BackColor changes are not followed.
            t.FontChanged += (_, _) => l.Font = t.Font;
            t.Controls.Add(l);
            // Sets the initial visibility for text that is already in the box.
            Guncelle();
        }

        // ----------- Kontrol yaşam-döngüsü yardımcıları -----------
        //
        // Koleksiyondaki tüm kontrolleri çıkarıp dispose eder.
        public static void KontrolleriTemizle(System.Windows.Forms.Control.ControlCollection koleksiyon)
        {
            // Always removes index 0 instead of using foreach, because removing items changes the
            // collection during enumeration. Each control is disposed after removal, which in
            // WinForms also disposes its own child controls.
            while (koleksiyon.Count > 0)
            {
                var ctrl = koleksiyon[0];
                koleksiyon.RemoveAt(0);
                ctrl.Dispose();
            }
        }

    }
}
