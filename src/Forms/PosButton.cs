using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Uygulamanın ortak butonu: yuvarlak köşeli, düz ya da iki renkli (üst → alt) degrade dolgulu, üzerine
/// gelince açılan, basılınca koyulaşan, pasifken soluklaşan buton. İsteğe bağlı ürün resmi, ayrı renkte
/// fiyat satırı (metnin son satırı) ve "hesap yazdırıldı" yazıcı simgesi çizer.
/// </summary>
public class PosButton : Button
{
    private Color _renk = UiTema.Vurgu;
    private Color? _renkAlt;
    private Color _ustMetin = Color.White;
    private Color? _fiyatRenk;
    private int _yaricap = 8;
    private bool _gosterKisayol;
    private Image? _resim;
    private bool _yaziciSimgesi;
    private bool _uzerinde;
    private bool _basili;

    public PosButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        // '&' is drawn as a plain character unless GosterKisayol is set.
        UseMnemonic = false;
    }

    /// <summary>Dolgu rengi (degradede üst renk).</summary>
    public Color Renk { get => _renk; set { _renk = value; Invalidate(); } }

    /// <summary>Degradenin alt rengi; null ise düz dolgu (açık renkli, çerçeveli nötr buton).</summary>
    public Color? RenkAlt { get => _renkAlt; set { _renkAlt = value; Invalidate(); } }

    /// <summary>Yazı rengi.</summary>
    public Color UstMetin { get => _ustMetin; set { _ustMetin = value; Invalidate(); } }

    /// <summary>Çok satırlı metinde son satırın (fiyatın) rengi; null ise yazı rengiyle aynı.</summary>
    public Color? FiyatRenk { get => _fiyatRenk; set { _fiyatRenk = value; Invalidate(); } }

    /// <summary>Köşe yarıçapı (px); 0 = köşeli.</summary>
    public int Yaricap { get => _yaricap; set { _yaricap = Math.Max(0, value); Invalidate(); } }

    /// <summary>Metindeki '&amp;' kısayol harfini altı çizili gösterir ve Alt+harf ile tıklatır.</summary>
    public bool GosterKisayol
    {
        get => _gosterKisayol;
        set { _gosterKisayol = value; UseMnemonic = value; Invalidate(); }
    }

    /// <summary>Metnin üstünde, oranı korunarak çizilen resim (ürün görseli).</summary>
    public Image? Resim { get => _resim; set { _resim = value; Invalidate(); } }

    /// <summary>Sağ üst köşede yazıcı simgesi (masa hesabı yazdırıldı).</summary>
    public bool YaziciSimgesi { get => _yaziciSimgesi; set { _yaziciSimgesi = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _uzerinde = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _uzerinde = false; _basili = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        if (mevent.Button == MouseButtons.Left) { _basili = true; Invalidate(); }
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _basili = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnEnabledChanged(EventArgs e) { _basili = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>Köşelerin dışında kalan alanı, butonun üstünde durduğu yüzeyin rengiyle boyar.</summary>
    private Color ZeminRengi()
    {
        for (Control? c = Parent; c != null; c = c.Parent)
            if (c.BackColor.A == 255) return c.BackColor;
        return UiTema.Arkaplan;
    }

    protected override void OnPaintBackground(PaintEventArgs pevent) => pevent.Graphics.Clear(ZeminRengi());

    protected override void OnPaint(PaintEventArgs pevent)
    {
        Graphics g = pevent.Graphics;
        g.Clear(ZeminRengi());
        if (Width < 2 || Height < 2) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        Color ust = _renk, alt = _renkAlt ?? _renk, yazi = _ustMetin;
        if (!Enabled)
        {
            // Disabled: colours are washed towards a neutral grey, so the button still shows its kind.
            Color gri = Color.FromArgb(203, 213, 225);
            ust = UiTema.Karistir(ust, gri, 0.65f);
            alt = UiTema.Karistir(alt, gri, 0.65f);
            yazi = UiTema.Karistir(yazi, Color.FromArgb(71, 85, 105), 0.7f);
        }
        else if (_basili)
        {
            ust = UiTema.Koyult(ust, 28);
            alt = UiTema.Koyult(alt, 28);
        }
        else if (_uzerinde)
        {
            ust = UiTema.Karistir(ust, Color.White, 0.14f);
            alt = UiTema.Karistir(alt, Color.White, 0.14f);
        }

        var govde = new Rectangle(0, 0, Width - 1, Height - 1);
        int yaricap = Math.Min(_yaricap, Math.Min(Width, Height) / 2);
        using (GraphicsPath yol = UiTema.YuvarlakYol(govde, yaricap))
        {
            using (Brush dolgu = ust == alt
                       ? new SolidBrush(ust)
                       : new LinearGradientBrush(new Rectangle(0, 0, Width, Height), ust, alt, LinearGradientMode.Vertical))
                g.FillPath(dolgu, yol);
            // A flat (one-colour) button is usually a light, neutral one, so it gets a thin outline.
            if (_renkAlt is null)
                using (var cerceve = new Pen(UiTema.Koyult(ust, 22)))
                    g.DrawPath(cerceve, yol);
            if (Focused && ShowFocusCues && Enabled)
            {
                var ic = Rectangle.Inflate(govde, -2, -2);
                using var odak = new Pen(Color.FromArgb(150, yazi), 1f) { DashStyle = DashStyle.Dot };
                using var odakYol = UiTema.YuvarlakYol(ic, Math.Max(0, yaricap - 2));
                g.DrawPath(odak, odakYol);
            }
        }

        Rectangle metinAlani = Rectangle.Inflate(ClientRectangle, -Math.Max(4, Padding.Left + 4), -Math.Max(3, Padding.Top + 3));
        if (_resim != null)
        {
            // The picture takes the space above the text; the text keeps the lines it needs.
            SizeF olcu = g.MeasureString(Text.Length == 0 ? " " : Text, Font, metinAlani.Width);
            int metinH = Math.Min(metinAlani.Height / 2, (int)Math.Ceiling(olcu.Height) + 2);
            var resimAlani = new Rectangle(metinAlani.X, metinAlani.Y + 2, metinAlani.Width, metinAlani.Height - metinH - 4);
            if (resimAlani.Width > 4 && resimAlani.Height > 4)
            {
                float oran = Math.Min(resimAlani.Width / (float)_resim.Width, resimAlani.Height / (float)_resim.Height);
                float rw = _resim.Width * oran, rh = _resim.Height * oran;
                var hedef = new RectangleF(resimAlani.X + (resimAlani.Width - rw) / 2f, resimAlani.Y + (resimAlani.Height - rh) / 2f, rw, rh);
                var onceki = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (!Enabled)
                {
                    using var ia = new System.Drawing.Imaging.ImageAttributes();
                    ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.45f });
                    g.DrawImage(_resim, Rectangle.Round(hedef), 0, 0, _resim.Width, _resim.Height, GraphicsUnit.Pixel, ia);
                }
                else g.DrawImage(_resim, hedef);
                g.InterpolationMode = onceki;
            }
            metinAlani = new Rectangle(metinAlani.X, metinAlani.Bottom - metinH, metinAlani.Width, metinH);
        }
        MetinCiz(g, metinAlani, yazi);

        if (_yaziciSimgesi)
        {
            float s = Math.Min(20f, Math.Min(Width, Height) / 2.5f);
            YaziciSimgesiCiz(g, new RectangleF(Width - s - 5, 5, s, s));
        }
    }

    private void MetinCiz(Graphics g, Rectangle alan, Color yazi)
    {
        if (string.IsNullOrEmpty(Text) || alan.Width <= 0 || alan.Height <= 0) return;
        using var bicim = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            HotkeyPrefix = _gosterKisayol ? HotkeyPrefix.Show : HotkeyPrefix.None,
        };
        string metin = Text.Replace("\r\n", "\n");
        int son = metin.LastIndexOf('\n');
        using var firca = new SolidBrush(yazi);
        if (_fiyatRenk is not Color fiyatRenk || son < 0)
        {
            g.DrawString(metin, Font, firca, alan, bicim);
            return;
        }
        // Two colours: everything before the last line in the text colour, the last line (price) in
        // FiyatRenk; the block is centred vertically as a whole.
        string ustKisim = metin.Substring(0, son), fiyat = metin.Substring(son + 1);
        SizeF u = g.MeasureString(ustKisim, Font, alan.Width, bicim);
        SizeF f = g.MeasureString(fiyat, Font, alan.Width, bicim);
        float toplam = Math.Min(alan.Height, u.Height + f.Height);
        float y = alan.Y + (alan.Height - toplam) / 2f;
        float fiyatH = Math.Min(f.Height, toplam);
        g.DrawString(ustKisim, Font, firca, new RectangleF(alan.X, y, alan.Width, toplam - fiyatH), bicim);
        using var fiyatFirca = new SolidBrush(Enabled ? fiyatRenk : yazi);
        g.DrawString(fiyat, Font, fiyatFirca, new RectangleF(alan.X, y + toplam - fiyatH, alan.Width, fiyatH), bicim);
    }

    /// <summary>Küçük yazıcı simgesi: yarı saydam beyaz rozet üstünde koyu gövde, kâğıt ve çıktı.</summary>
    public static void YaziciSimgesiCiz(Graphics g, RectangleF r)
    {
        if (r.Width < 4 || r.Height < 4) return;
        var onceki = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var rozet = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
            g.FillEllipse(rozet, r);
        float w = r.Width, h = r.Height;
        var koyu = Color.FromArgb(30, 41, 59);
        using var govdeFirca = new SolidBrush(koyu);
        using var kagitFirca = new SolidBrush(Color.White);
        using var kalem = new Pen(koyu, Math.Max(1f, w / 16f));
        // Paper feeding in at the top.
        var kagitUst = new RectangleF(r.X + w * 0.32f, r.Y + h * 0.18f, w * 0.36f, h * 0.22f);
        g.FillRectangle(kagitFirca, kagitUst);
        g.DrawRectangle(kalem, kagitUst.X, kagitUst.Y, kagitUst.Width, kagitUst.Height);
        // Body.
        var govde = new RectangleF(r.X + w * 0.18f, r.Y + h * 0.38f, w * 0.64f, h * 0.30f);
        g.FillRectangle(govdeFirca, govde);
        // Printed sheet coming out, with two text lines.
        var cikti = new RectangleF(r.X + w * 0.30f, r.Y + h * 0.56f, w * 0.40f, h * 0.28f);
        g.FillRectangle(kagitFirca, cikti);
        g.DrawRectangle(kalem, cikti.X, cikti.Y, cikti.Width, cikti.Height);
        using var satir = new Pen(koyu, Math.Max(0.6f, w / 24f));
        g.DrawLine(satir, cikti.X + cikti.Width * 0.2f, cikti.Y + cikti.Height * 0.4f, cikti.Right - cikti.Width * 0.2f, cikti.Y + cikti.Height * 0.4f);
        g.DrawLine(satir, cikti.X + cikti.Width * 0.2f, cikti.Y + cikti.Height * 0.72f, cikti.Right - cikti.Width * 0.35f, cikti.Y + cikti.Height * 0.72f);
        g.SmoothingMode = onceki;
    }
}
