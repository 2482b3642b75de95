/*
 * Draws a donut chart on a double-buffered panel. Positive-valued slices run clockwise from 12
 * o'clock, a hole in the middle shows the total or the hovered slice's value and share, and a
 * legend sits on the right. Ayarla replaces the data and repaints. OnMouseMove maps the pointer to
 * a slice index through DilimBul and keeps it in _hover. OnPaint reads _hover to enlarge that
 * slice, bold its legend row and switch the centre text. DilimBul and OnPaint both take their
 * geometry from HalkaAlani and their slices from Dilimler, so a hovered index always names the
 * slice drawn at that spot.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Halka (donut) grafik: solda dilimler, ortada toplam (üzerine gelinen dilimin değeri ve payı),
/// sağda renk, ad ve yüzde ile açıklama listesi.
/// </summary>
internal sealed class HalkaGrafik : Panel
{
    /// <summary>
    /// Holds the data as given, including zero and negative rows; only Dilimler filters them out.
    /// </summary>
    private List<(string Etiket, decimal Deger, Color Renk)> _veri = new();
    /// <summary>
    /// -1 means no slice is hovered; any other value is an index into the filtered list that
    /// Dilimler returns, not into _veri.
    /// </summary>
    private int _hover = -1;

    public HalkaGrafik()
    {
        BackColor = UiTema.Panel;
        // Double buffering avoids flicker, since each change of hovered slice repaints the whole
        // panel. ResizeRedraw is needed because the ring and legend sizes depend on Width and
        // Height.
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>Dilimleri verir; sıfır ve eksi değerler çizilmez.</summary>
    public void Ayarla(List<(string Etiket, decimal Deger, Color Renk)> veri)
    {
        // A null list becomes an empty one, which OnPaint draws as the empty state. _hover is
        // reset because the old index may not exist in the new data.
        _veri = veri ?? new();
        _hover = -1;
        Invalidate();
    }

    /// <summary>
    /// Builds a new filtered list on each call. Hit testing and painting both use it, so slice i
    /// means the same row in both.
    /// </summary>
    private List<(string Etiket, decimal Deger, Color Renk)> Dilimler() => _veri.Where(d => d.Deger > 0).ToList();

    /// <summary>Halkanın çizildiği kare: yüksekliğin tamamı, genişliğin en çok %45'i.</summary>
    private Rectangle HalkaAlani()
    {
        // The diameter is Height minus 16, capped at 45% of Width and never below 10. Example: a
        // 400x200 panel gives min(184, 180) = 180, placed at x 8 and centred vertically.
        int cap = Math.Max(10, Math.Min(Height - 16, (int)(Width * 0.45f)));
        return new Rectangle(8, (Height - cap) / 2, cap, cap);
    }

    private int DilimBul(Point p)
    {
        var dilimler = Dilimler();
        decimal toplam = dilimler.Sum(d => d.Deger);
        // A zero total means nothing is drawn, so nothing can be hit; this return also keeps the
        // division below from dividing by zero.
        if (toplam <= 0) return -1;
        Rectangle r = HalkaAlani();
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        float dx = p.X - cx, dy = p.Y - cy;
        float uzaklik = (float)Math.Sqrt(dx * dx + dy * dy);
        // Only points on the ring itself count: between the hole radius (58% of the outer radius,
        // the same ratio OnPaint uses for the hole) and the outer radius. The 4 extra pixels of an
        // enlarged hovered slice are outside this test.
        float dis = r.Width / 2f, ic = dis * 0.58f;
        if (uzaklik < ic || uzaklik > dis) return -1;
        // Angle measured clockwise from 12 o'clock, the same start the slices are drawn from.
        double aci = (Math.Atan2(dy, dx) * 180 / Math.PI + 90 + 360) % 360;
        // Example: a point straight above the centre has an Atan2 angle of -90 degrees, so aci =
        // (-90 + 90 + 360) % 360 = 0, the start of the first slice.
        double bas = 0;
        for (int i = 0; i < dilimler.Count; i++)
        {
            // Each sweep is the slice's share of 360 degrees. With values 30 and 10, the first
            // slice covers 0 to 270 and the second 270 to 360.
            double sup = (double)(dilimler[i].Deger / toplam) * 360;
            if (aci >= bas && aci < bas + sup) return i;
            bas += sup;
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = DilimBul(e.Location);
        // Repaints only when the hovered index actually changes, not on every mouse move.
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Drops the highlight and restores the total in the centre once the pointer leaves the
        // panel.
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    /// <summary>
    /// Whole numbers are shown without decimals (N0) and others with two (N2), in the shared
    /// GrafikOrtak.Tr culture.
    /// </summary>
    private static string Sayi(decimal d) => d.ToString(d == Math.Round(d) ? "N0" : "N2", GrafikOrtak.Tr);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var dilimler = Dilimler();
        decimal toplam = dilimler.Sum(d => d.Deger);
        // With no positive data or less than 40 pixels either way, GrafikOrtak.BosCiz fills the
        // client area with the empty state instead.
        if (toplam <= 0 || Width < 40 || Height < 40) { GrafikOrtak.BosCiz(g, ClientRectangle); return; }

        Rectangle r = HalkaAlani();
        // GDI+ angles start at 3 o'clock and run clockwise, so -90 puts the first slice at 12
        // o'clock, matching the angle DilimBul computes.
        float bas = -90f;
        for (int i = 0; i < dilimler.Count; i++)
        {
            float sup = (float)(dilimler[i].Deger / toplam) * 360f;
            var dr = i == _hover ? Rectangle.Inflate(r, 4, 4) : r;
            // Each slice is drawn with a sweep of at least 0.5 degrees so a tiny share stays
            // visible. The running start bas still advances by the true sweep, so later slices are
            // not shifted.
            using (var b = new SolidBrush(dilimler[i].Renk))
                g.FillPie(b, dr, bas, Math.Max(0.5f, sup));
            // A thin panel-coloured edge separates neighbouring slices.
            if (dilimler.Count > 1)
                using (var ayrac = new Pen(UiTema.Panel, 2f))
                    g.DrawPie(ayrac, dr, bas, Math.Max(0.5f, sup));
            bas += sup;
        }
        // The hole.
        float icCap = r.Width * 0.58f;
        // A panel-coloured circle 58% of the ring's diameter, painted over the pies, turns them
        // into a ring. This ratio must stay equal to the inner radius used in DilimBul.
        var delik = new RectangleF(r.X + (r.Width - icCap) / 2f, r.Y + (r.Height - icCap) / 2f, icCap, icCap);
        using (var b = new SolidBrush(UiTema.Panel)) g.FillEllipse(b, delik);

        // Centre: total, or the hovered slice with its share.
        string ust = _hover >= 0 ? Sayi(dilimler[_hover].Deger) : Sayi(toplam);
        // The share is printed with at most one decimal and the percent sign first. Example: 30 of
        // a 40 total gives %75.
        string alt = _hover >= 0 ? "%" + (dilimler[_hover].Deger * 100m / toplam).ToString("0.#", GrafikOrtak.Tr) : "Toplam";
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
        {
            // The value font scales with the hole (diameter / 7), clamped to 7–14 points. The
            // label font is 65% of that, but at least 6.5.
            float pt = Math.Max(7f, Math.Min(14f, icCap / 7f));
            using var f1 = new Font("Segoe UI", pt, FontStyle.Bold);
            using var f2 = new Font("Segoe UI", Math.Max(6.5f, pt * 0.65f));
            float h1 = f1.GetHeight(g), h2 = f2.GetHeight(g);
            // The two lines are centred vertically as one block inside the hole.
            float y = delik.Y + (delik.Height - h1 - h2) / 2f;
            using var b1 = new SolidBrush(UiTema.Metin);
            using var b2 = new SolidBrush(UiTema.MetinSoluk);
            g.DrawString(ust, f1, b1, new RectangleF(delik.X, y, delik.Width, h1), sf);
            g.DrawString(alt, f2, b2, new RectangleF(delik.X, y + h1, delik.Width, h2), sf);
        }

        // Legend on the right; rows that do not fit are summarised as "+N diğer".
        int x = r.Right + 18;
        // The legend starts 18 pixels right of the ring and keeps an 8 pixel right margin. If less
        // than 40 pixels remain, it is left out.
        int lw = Width - x - 8;
        if (lw < 40) return;
        using var ef = new Font("Segoe UI", 8.5f);
        using var ek = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        float satirH = Math.Max(18f, ef.GetHeight(g) + 6);
        // Number of rows that fit in the height minus 12 pixels, at least one.
        int sigan = Math.Max(1, (int)((Height - 12) / satirH));
        // When not every slice fits, one row is given up for the "+N diğer" line. Example: 8
        // slices and room for 5 rows gives 4 shown plus "+4 diğer".
        int gosterilen = dilimler.Count <= sigan ? dilimler.Count : sigan - 1;
        // The visible rows are centred vertically, never starting above 6 pixels.
        float ly = Math.Max(6f, (Height - Math.Min(dilimler.Count, sigan) * satirH) / 2f);
        using var metin = new SolidBrush(UiTema.Metin);
        using var soluk = new SolidBrush(UiTema.MetinSoluk);
        using var sol = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        using var sag = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
        for (int i = 0; i < gosterilen; i++)
        {
            var (etiket, deger, renk) = dilimler[i];
            using (var b = new SolidBrush(renk))
                g.FillRectangle(b, x, ly + (satirH - 10) / 2f, 10, 10);
            string yuzde = "%" + (deger * 100m / toplam).ToString("0.#", GrafikOrtak.Tr);
            // The measured width of the bold percentage is taken off the label's width, so the
            // right-aligned percentage and the left label do not overlap.
            float yw = g.MeasureString(yuzde, ek).Width + 4;
            // The hovered slice's label is drawn in bold.
            g.DrawString(etiket, i == _hover ? ek : ef, metin, new RectangleF(x + 16, ly, Math.Max(10, lw - 16 - yw), satirH), sol);
            g.DrawString(yuzde, ek, soluk, new RectangleF(x, ly, lw, satirH), sag);
            ly += satirH;
        }
        if (gosterilen < dilimler.Count)
            g.DrawString($"+{dilimler.Count - gosterilen} diğer", ef, soluk, new RectangleF(x + 16, ly, lw - 16, satirH), sol);
    }
}
