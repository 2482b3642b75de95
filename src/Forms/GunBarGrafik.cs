/*
 * Draws one vertical bar per day, scaled to the largest amount, with the best day in amber. A
 * caption above shows the best day and the total, value labels appear when the bars are wide
 * enough, and thinned date labels run below. Ayarla replaces the data and clears the hover. Mouse
 * moves map X to a bar through IndexAt and repaint only when the hovered bar changes; OnPaint then
 * draws a tooltip for that bar. IndexAt and OnPaint use the same 10-pixel side margins, so
 * hit-testing matches the drawn slots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Günlük satış bar grafiği — hover tooltip; en yüksek gün sarı.</summary>
internal sealed class GunBarGrafik : Panel
{
    private List<(DateTime Gun, decimal Tutar)> _veri = new();
    /// <summary>
    /// Index of the bar under the mouse, or -1 when there is none.
    /// </summary>
    private int _hover = -1;

    public GunBarGrafik()
    {
        BackColor = UiTema.Panel;
        DoubleBuffered = true;
    }

    public void Ayarla(List<(DateTime Gun, decimal Tutar)> veri)
    {
        _veri = veri;
        _hover = -1;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int idx = IndexAt(e.Location);
        if (idx != _hover)
        {
            _hover = idx;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1)
        {
            _hover = -1;
            Invalidate();
        }
    }

    private int IndexAt(Point p)
    {
        int n = _veri.Count;
        if (n == 0)
            return -1;

        const int sol = 10, sag = 10;
        float plotW = Width - sol - sag;
        if (plotW <= 0 || p.X < sol || p.X >= sol + plotW)
            return -1;

        // Each bar owns an equal slot of plotW/n pixels; for example, Width 420 and n = 10 give a
        // 400-pixel plot with 40-pixel slots, so X = 95 maps to (95-10)/40 = 2.
        int i = (int)((p.X - sol) / (plotW / n));
        return i is >= 0 && i < n ? i : -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var tr = GrafikOrtak.Tr;

        decimal max = _veri.Count > 0 ? _veri.Max(x => x.Tutar) : 0m;
        // Covers both no data and data with no positive amount, since there is then nothing to
        // scale against.
        if (max <= 0m)
        {
            GrafikOrtak.BosCiz(g, ClientRectangle);
            return;
        }

        int n = _veri.Count;
        // The first day that reaches the maximum is the one highlighted and named in the caption.
        int eIdx = _veri.FindIndex(x => x.Tutar == max);

        const int sol = 10, sag = 10, alt = 20;
        // Value labels are drawn only when each slot is at least 44 pixels wide, and they need the
        // taller 38-pixel top margin.
        bool etiketSigar = (Width - sol - sag) / (float)n >= 44f;
        int ust = etiketSigar ? 38 : 22;

        var plot = new Rectangle(sol, ust, Width - sol - sag, Height - ust - alt);
        float barW = plot.Width / (float)n;
        // The gap between bars is a quarter of the slot, capped at 6 pixels, and a bar is at least
        // 2 pixels wide: a 40-pixel slot gives 34, an 8-pixel slot gives 6.
        float bw = Math.Max(2f, barW - Math.Min(6f, barW * 0.25f));

        using (var cizgi = new Pen(UiTema.GriButon))
            g.DrawLine(cizgi, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

        using (var etiketFont = new Font("Segoe UI", 8f, FontStyle.Bold))
        using (var soluk = new SolidBrush(UiTema.MetinSoluk))
            g.DrawString(
                $"En iyi gün: {_veri[eIdx].Gun:dd.MM}  ·  {max.ToString("N0", tr)} ₺" +
                $"     Toplam: {_veri.Sum(x => x.Tutar).ToString("N0", tr)} ₺",
                etiketFont, soluk, sol, 2);

        // A date label goes under every aralik-th bar to keep the count near 16; for example, 31
        // days give aralik 2, labelling days 0, 2, 4 and so on.
        int aralik = Math.Max(1, (int)Math.Ceiling(n / 16.0));
        for (int i = 0; i < n; i++)
        {
            float x = plot.Left + i * barW + (barW - bw) / 2f;
            // Heights are scaled to the plot height minus 4 pixels; negative amounts are clamped
            // to zero, and bars under one pixel tall are skipped.
            float h = (float)(_veri[i].Tutar / max) * (plot.Height - 4);
            if (h < 0)
                h = 0;

            var r = new RectangleF(x, plot.Bottom - h, bw, h);
            if (h >= 1f)
            {
                // The best-day colour takes precedence over the hover colour.
                Color renk = i == eIdx ? Color.FromArgb(245, 158, 11)
                    : i == _hover ? Color.FromArgb(14, 165, 233)
                    : UiTema.Vurgu;
                using var f = new SolidBrush(renk);
                if (bw >= 6f)
                {
                    using var yol = UiTema.YuvarlakYol(Rectangle.Round(r), 3);
                    g.FillPath(f, yol);
                }
                else
                    g.FillRectangle(f, r);
            }

            if (etiketSigar && _veri[i].Tutar > 0)
            {
                using var vf = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                using var vb = new SolidBrush(UiTema.Metin);
                using var sf = new StringFormat { Alignment = StringAlignment.Center };
                // Each label box is three slots wide and centred on its bar, so the text can
                // spread over the neighbouring slots.
                g.DrawString(_veri[i].Tutar.ToString("N0", tr), vf, vb,
                    new RectangleF(plot.Left + i * barW - barW, r.Y - 15, barW * 3, 14), sf);
            }

            if (i % aralik == 0)
            {
                using var tf = new Font("Segoe UI", 7.5f);
                using var tb = new SolidBrush(UiTema.MetinSoluk);
                using var sf = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString(_veri[i].Gun.ToString("dd.MM"), tf, tb,
                    new RectangleF(plot.Left + i * barW - barW, plot.Bottom + 3, barW * 3, 16), sf);
            }
        }

        if (_hover >= 0 && _hover < n)
        {
            var (gun, tutar) = _veri[_hover];
            string etiket = $"{gun:dd.MM.yyyy}  ·  {tutar.ToString("N2", tr)} ₺";
            using var tf = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            var boyut = g.MeasureString(etiket, tf);
            float h = (float)(tutar / max) * (plot.Height - 4);
            // The tooltip is centred over the hovered bar and then clamped horizontally to stay
            // inside the panel. It is placed above the bar top, but never higher than y = 2.
            float tx = plot.Left + _hover * barW + barW / 2f - boyut.Width / 2f - 6;
            tx = Math.Max(2f, Math.Min(tx, Width - boyut.Width - 14));
            float ty = Math.Max(2f, plot.Bottom - h - boyut.Height - 12);

            var r = new RectangleF(tx, ty, boyut.Width + 12, boyut.Height + 6);
            using (var arka = new SolidBrush(Color.FromArgb(235, 30, 41, 59)))
            using (var yol = UiTema.YuvarlakYol(Rectangle.Round(r), 5))
                g.FillPath(arka, yol);
            using var yazi = new SolidBrush(Color.White);
            g.DrawString(etiket, tf, yazi, tx + 6, ty + 3);
        }
    }
}
