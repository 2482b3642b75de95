/*
 * Draws a clickable menu tile entirely in OnPaint: a rounded card, a gradient badge holding an
 * emoji or a short text form of the title, the title with a subtitle, and an optional favorite
 * star at the top right. Mouse and focus handlers only update state flags and call Invalidate, and
 * the paint code reads those flags to choose colors and border width. A left press inside the star
 * marks the next click, so OnClick raises FavoriTikla instead of Click. Enter and Space act as a
 * normal click.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Menü karosu (Raporlar, Servis, İşlemler menüleri): solda renkli ikon rozeti, yanında başlık ve alt
/// açıklama. İsteğe bağlı sağ üstte favori yıldızı; yıldıza tıklamak Click yerine FavoriTikla'yı tetikler.
/// </summary>
public sealed class MenuTile : Control
{
    /// <summary>
    /// Side length of the square star hit area and drawing box; it also widens the text's right
    /// margin when the star is shown.
    /// </summary>
    private const int YildizBoy = 22;
    private readonly string _ikon;
    private readonly string _alt;
    private readonly Color _renk;
    private bool _yildizGoster;
    private bool _favori;
    /// <summary>
    /// Hover and press flags are read only by painting; OnMouseLeave clears them so leaving the
    /// tile drops the pressed and hover looks.
    /// </summary>
    private bool _uzerinde;
    private bool _basili;
    private bool _yildizUzerinde;
    // Set on mouse down inside the star, so the following click goes to FavoriTikla.
    private bool _yildizBasildi;

    public MenuTile(string ikon, string baslik, string alt, Color renk)
    {
        // UserPaint with double buffering and ResizeRedraw repaints the whole tile on every size
        // change, and Selectable together with TabStop lets it take keyboard focus.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        _ikon = ikon;
        Baslik = baslik;
        _alt = alt;
        _renk = renk;
        Text = baslik;
        Size = new Size(250, 104);
        Margin = new Padding(8);
        Cursor = Cursors.Hand;
        TabStop = true;
        Font = new Font("Segoe UI", 10f);
    }

    /// <summary>Karo başlığı (favoriler bu adla tutulur).</summary>
    public string Baslik { get; }

    /// <summary>Sağ üstte favori yıldızı gösterilsin mi?</summary>
    public bool YildizGoster { get => _yildizGoster; set { _yildizGoster = value; Invalidate(); } }

    /// <summary>Yıldız dolu (favoride) mi?</summary>
    public bool Favori { get => _favori; set { _favori = value; Invalidate(); } }

    /// <summary>Yıldıza tıklandı (favori durumunu değiştirme isteği).</summary>
    public event EventHandler? FavoriTikla;

    /// <summary>
    /// For a 250-wide tile this is the 22x22 square at (220, 6), anchored to the right edge so it
    /// follows resizes.
    /// </summary>
    private Rectangle YildizAlani => new(Width - YildizBoy - 8, 6, YildizBoy, YildizBoy);

    /// <summary>
    /// Returns false whenever the star is hidden, so a hidden star never captures clicks.
    /// </summary>
    private bool YildizIcinde(Point p) => _yildizGoster && YildizAlani.Contains(p);

    protected override void OnMouseEnter(EventArgs e) { _uzerinde = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e)
    {
        _uzerinde = _basili = _yildizUzerinde = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool y = YildizIcinde(e.Location);
        if (y != _yildizUzerinde) { _yildizUzerinde = y; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _basili = true;
            // Decided at press time, so a press on the star that is released elsewhere on the tile
            // still counts as a star click.
            _yildizBasildi = YildizIcinde(e.Location);
            // Taking focus on press shows the focus border, and Enter or Space then act on this
            // tile.
            Focus();
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) { _basili = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnClick(EventArgs e)
    {
        if (_yildizBasildi)
        {
            // Cleared before raising the event so a later click on the body is not taken for a
            // star click.
            _yildizBasildi = false;
            FavoriTikla?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnClick(e);
    }

    /// <summary>
    /// Marks Enter and Space as input keys so they reach OnKeyDown instead of being handled as
    /// dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            // Clears any star flag left from a press so keyboard activation always goes through
            // the normal Click path.
            _yildizBasildi = false;
            OnClick(EventArgs.Empty);
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's color hides the square corners outside the rounded card; a
        // tile with no parent uses the theme background.
        g.Clear(Parent?.BackColor ?? UiTema.Arkaplan);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        var kart = new Rectangle(0, 0, Width - 1, Height - 1);
        // Pressed mixes 16% of the tile color into the panel color, hover mixes 7%, and otherwise
        // the plain panel color is used.
        Color zemin = _basili ? UiTema.Karistir(UiTema.Panel, _renk, 0.16f)
            : _uzerinde ? UiTema.Karistir(UiTema.Panel, _renk, 0.07f)
            : UiTema.Panel;
        using (var yol = UiTema.YuvarlakYol(kart, 10))
        {
            using (var b = new SolidBrush(zemin)) g.FillPath(b, yol);
            // Hover or focus draws a 2-pixel border in the tile color; otherwise the border is a
            // 1-pixel line in the theme line color.
            using var cerceve = new Pen(_uzerinde || Focused ? _renk : UiTema.Cizgi, _uzerinde || Focused ? 2f : 1f);
            g.DrawPath(cerceve, yol);
        }

        // Icon badge: the emoji when an emoji font is installed, otherwise the two-letter short form.
        int rozet = Math.Min(56, Height - 28);
        // The badge is min(56, Height - 28) pixels square and centered vertically: the default
        // 104-high tile gives 56 at y 24, and an 80-high tile gives 52 at y 14.
        var rozetR = new Rectangle(14, (Height - rozet) / 2, rozet, rozet);
        using (var yol = UiTema.YuvarlakYol(rozetR, 12))
        using (var b = new LinearGradientBrush(rozetR, UiTema.Karistir(_renk, Color.White, 0.12f), UiTema.Koyult(_renk, 18), LinearGradientMode.Vertical))
            g.FillPath(b, yol);
        bool emoji = UiTema.EmojiFontVarMi;
        // An empty icon string falls back to the short form even when an emoji font is present.
        string ikonMetni = emoji && _ikon.Length > 0 ? _ikon : UiTema.IkonKisaltma(Baslik);
        // Font sizes are in pixels relative to the badge, for example 0.36 × 56 ≈ 20 pixels for
        // the emoji.
        using (var f = emoji && _ikon.Length > 0 ? new Font("Segoe UI Emoji", rozet * 0.36f, FontStyle.Regular, GraphicsUnit.Pixel)
                                                 : new Font("Segoe UI", rozet * 0.34f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.White))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, HotkeyPrefix = HotkeyPrefix.None })
            g.DrawString(ikonMetni, f, b, rozetR, sf);

        // Title and the line under it.
        int x = rozetR.Right + 12;
        // Text starts 12 pixels right of the badge (82 on the default tile) and leaves room for
        // the star; on a 250-wide tile with the star, w is 250 - 82 - 36 = 132.
        int sagBosluk = _yildizGoster ? YildizBoy + 14 : 10;
        // Never below 10 pixels, so measuring and drawing never get a zero or negative width.
        int w = Math.Max(10, Width - x - sagBosluk);
        var baslikFont = UiTema.FontAl(11f, FontStyle.Bold);
        var altFont = UiTema.FontAl(8.5f, FontStyle.Regular);
        using var bicim = new StringFormat { Trimming = StringTrimming.EllipsisWord, HotkeyPrefix = HotkeyPrefix.None };
        SizeF bOlcu = g.MeasureString(Baslik, baslikFont, w, bicim);
        SizeF aOlcu = _alt.Length > 0 ? g.MeasureString(_alt, altFont, w, bicim) : SizeF.Empty;
        // The title may take at most half the height, and the subtitle gets what is left after the
        // title and 16 pixels; ellipsis trimming cuts any overflow.
        float bH = Math.Min(bOlcu.Height, Height * 0.5f);
        float aH = Math.Min(aOlcu.Height, Height - 16 - bH);
        // Centers the title, the 2-pixel gap and the subtitle as one block; with no subtitle only
        // the title is centered.
        float y = (Height - bH - (aH > 0 ? aH + 2 : 0)) / 2f;
        using (var b = new SolidBrush(UiTema.Metin))
            g.DrawString(Baslik, baslikFont, b, new RectangleF(x, y, w, bH), bicim);
        if (aH > 0)
            using (var b = new SolidBrush(UiTema.MetinSoluk))
                g.DrawString(_alt, altFont, b, new RectangleF(x, y + bH + 2, w, aH), bicim);

        // The star is drawn last so it sits above the card and the text.
        if (_yildizGoster) YildizCiz(g, YildizAlani);
    }

    /// <summary>Beş köşeli yıldız: favoride dolu kehribar, değilse yalnız çerçeve.</summary>
    private void YildizCiz(Graphics g, Rectangle r)
    {
        // Ten points alternate between the outer radius and an inner radius of 45% of it, starting
        // straight up at -90 degrees and stepping 36 degrees, which gives five points.
        var noktalar = new PointF[10];
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f + 1f;
        float dis = r.Width / 2f, ic = dis * 0.45f;
        for (int i = 0; i < 10; i++)
        {
            double aci = -Math.PI / 2 + i * Math.PI / 5;
            float yr = i % 2 == 0 ? dis : ic;
            noktalar[i] = new PointF(cx + (float)(Math.Cos(aci) * yr), cy + (float)(Math.Sin(aci) * yr));
        }
        Color kehribar = Color.FromArgb(245, 158, 11);
        // A favorite fills solid amber; hovering a non-favorite star fills it with translucent
        // amber at alpha 70.
        if (_favori)
            using (var b = new SolidBrush(kehribar)) g.FillPolygon(b, noktalar);
        else if (_yildizUzerinde)
            using (var b = new SolidBrush(Color.FromArgb(70, kehribar))) g.FillPolygon(b, noktalar);
        // The outline is darkened amber when the star is a favorite or hovered, and the muted text
        // color otherwise.
        using var kalem = new Pen(_favori || _yildizUzerinde ? UiTema.Koyult(kehribar, 30) : UiTema.MetinSoluk, 1.4f) { LineJoin = LineJoin.Round };
        g.DrawPolygon(kalem, noktalar);
    }
}
