/*
 * A Panel that draws 24 hourly decimal values as bottom-aligned bars scaled against the largest
 * value, with a header naming the peak hour and its amount. Ayarla swaps in new data, clears the
 * hover slot and repaints. Mouse events map the pointer to an hour slot through IndexAt, which
 * uses the same 10-pixel side padding as OnPaint, so the bar under the pointer is recolored and a
 * tooltip with its value is drawn above it. An empty array or a maximum of zero or less falls back
 * to GrafikOrtak.BosCiz.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

// Dashboard "Saatlik Yoğunluk" grafiği: 24 saatlik satış tutarını sütunlar halinde Graphics ile çizer.

internal sealed class SutunGrafik : Panel
{
    /// <summary>
    /// OnPaint reads indexes 0 to 23 directly, so the array given to Ayarla needs at least 24
    /// entries.
    /// </summary>
    private decimal[] _veri = new decimal[24];
    /// <summary>
    /// The value -1 means the pointer is over no hour slot.
    /// </summary>
    private int _hover = -1;

    public SutunGrafik()
    {
        BackColor = UiTema.Panel;
        DoubleBuffered = true;
    }

    public void Ayarla(decimal[] saatlik) { _veri = saatlik; _hover = -1; Invalidate(); }

    private int IndexAt(Point p)
    {
        const int solPad = 10, sagPad = 10;
        float genislik = Width - solPad - sagPad;
        if (genislik <= 0 || p.X < solPad || p.X >= solPad + genislik) return -1;
        // For example, a Width of 500 leaves 480 px, so each slot is 20 px wide, and X = 55 gives
        // (55 - 10) / 20 = 2, which is hour 02.
        int i = (int)((p.X - solPad) / (genislik / 24f));
        return i is < 0 or >= 24 ? -1 : i;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = IndexAt(e.Location);
        // Repaints only when the slot changes, not on every pixel of movement.
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover != -1) { _hover = -1; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var tr = GrafikOrtak.Tr;
        decimal mx = _veri.Length == 0 ? 0 : _veri.Max();
        if (mx <= 0) { GrafikOrtak.BosCiz(g, ClientRectangle); return; }
        // If several hours tie for the maximum, the first one becomes the peak.
        int zirveSaat = Array.IndexOf(_veri, mx);
        const int solPad = 10, sagPad = 10, ustPad = 22, altPad = 20;
        var kutu = new Rectangle(solPad, ustPad, Width - solPad - sagPad, Height - ustPad - altPad);
        float genislik = kutu.Width / 24f;
        // Each bar leaves a 6 px gap inside its slot but is never narrower than 4 px.
        float cubuk = Math.Max(4f, genislik - 6f);
        using (var cizgi = new Pen(UiTema.GriButon))
            g.DrawLine(cizgi, kutu.Left, kutu.Bottom, kutu.Right, kutu.Bottom);
        using var fBaslik = new Font("Segoe UI", 8f, FontStyle.Bold);
        using (var fb = new SolidBrush(UiTema.MetinSoluk))
            g.DrawString($"En yoğun: {zirveSaat:00}:00  ·  {mx.ToString("N0", tr)} ₺", fBaslik, fb, solPad, 2);
        for (int i = 0; i < 24; i++)
        {
            float x = kutu.Left + i * genislik + (genislik - cubuk) / 2f;
            // The height is proportional to the maximum. For example, half the maximum in a 204 px
            // box gives (204 - 4) * 0.5 = 100 px.
            float h = (float)(_veri[i] / mx) * (kutu.Height - 4);
            if (h < 0) h = 0;
            var r = new RectangleF(x, kutu.Bottom - h, cubuk, h);
            // Bars shorter than one pixel are skipped, but the hour label below is still drawn.
            if (h >= 1)
            {
                // The peak color takes priority over the hover color, so a hovered peak bar stays
                // amber.
                var renk = i == zirveSaat ? Color.FromArgb(245, 158, 11)   // en yoğun = kehribar
                    : i == _hover ? Color.FromArgb(14, 165, 233)
                    : UiTema.Vurgu;
                using var b = new SolidBrush(renk);
                using var p = UstYuvarlak(r, 3);
                g.FillPath(b, p);
            }
            using var fa = new Font("Segoe UI", 6.5f);
            using var fb2 = new SolidBrush(UiTema.MetinSoluk);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString($"{i:00}", fa, fb2, new RectangleF(kutu.Left + i * genislik, kutu.Bottom + 3, genislik, 16), sf);
        }
        if (_hover is >= 0 and < 24 && _veri[_hover] > 0)
        {
            decimal deger = _veri[_hover];
            string bilgi = $"{_hover:00}:00  ·  {deger.ToString("N2", tr)} ₺";
            using var fi = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            SizeF olcu = g.MeasureString(bilgi, fi);
            float cubukH = (float)(deger / mx) * (kutu.Height - 4);
            // Centers the tooltip over the hovered slot, then clamps it so it stays inside the
            // panel horizontally.
            float sx = kutu.Left + _hover * genislik + genislik / 2f - olcu.Width / 2f - 6;
            sx = Math.Max(2, Math.Min(sx, Width - olcu.Width - 14));
            // The tooltip sits 12 px above the bar top, but never above y = 2.
            float sy = Math.Max(2, kutu.Bottom - cubukH - olcu.Height - 12);
            var ipucu = new RectangleF(sx, sy, olcu.Width + 12, olcu.Height + 6);
            using (var gb = new SolidBrush(Color.FromArgb(235, 30, 41, 59)))
            using (var yol = UiTema.YuvarlakYol(Rectangle.Round(ipucu), 5))
                g.FillPath(gb, yol);
            using var beyaz = new SolidBrush(Color.White);
            g.DrawString(bilgi, fi, beyaz, sx + 6, sy + 3);
        }
    }

    /// <summary>
    /// Builds a path with rounded top corners only. The corner diameter is limited by the bar's
    /// width and height, and at 1 px or less a plain rectangle is used.
    /// </summary>
    private static GraphicsPath UstYuvarlak(RectangleF r, int yaricap)
    {
        var yol = new GraphicsPath();
        float cap = Math.Min(yaricap * 2, Math.Min(r.Width, r.Height));
        if (cap <= 1) { yol.AddRectangle(r); return yol; }
        yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
        yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
        // The right edge starts at cap / 2, where the top-right arc ends.
        yol.AddLine(r.Right, r.Y + cap / 2f, r.Right, r.Bottom);
        yol.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
        yol.CloseFigure();
        return yol;
    }
}
