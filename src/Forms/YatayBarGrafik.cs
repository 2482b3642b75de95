/*
 * Draws one horizontal bar per item, each in its own colour, between a 118-pixel label column on
 * the left and a 96-pixel value column on the right, with the panel height split evenly into rows.
 * Ayarla stores the items, the unit, the number format and an optional fixed scale ceiling, then
 * repaints. OnPaint scales the bars against that ceiling or, when none is set, against the largest
 * value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Yatay bar grafik; sabitMax verilirse ölçek tavanı odur.</summary>
internal sealed class YatayBarGrafik : Panel
{
    private List<(string Etiket, decimal Deger, Color Renk)> _veri = new();
    private string _birim = "₺";
    private string _degerFormat = "N2";
    private decimal? _sabitMax;

    public YatayBarGrafik()
    {
        BackColor = UiTema.Panel;
        DoubleBuffered = true;
    }

    public void Ayarla(List<(string Etiket, decimal Deger, Color Renk)> veri, string birim = "₺",
        string degerFormat = "N2", decimal? sabitMax = null)
    {
        _veri = veri;
        _birim = birim;
        _degerFormat = degerFormat;
        _sabitMax = sabitMax;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var tr = GrafikOrtak.Tr;

        if (_veri.Count == 0)
        {
            GrafikOrtak.BosCiz(g, ClientRectangle);
            return;
        }

        decimal max = _sabitMax ?? _veri.Max(x => x.Deger);
        // Without a fixed ceiling, having no positive value means there is nothing to draw; a
        // fixed ceiling of zero or less is replaced by 1 so the bars can still be scaled.
        if (max <= 0m && _sabitMax == null)
        {
            GrafikOrtak.BosCiz(g, ClientRectangle);
            return;
        }
        if (max <= 0m)
            max = 1m;

        const int etW = 118, degW = 96, gap = 8;
        int satirH = Height / _veri.Count;
        int barYuk = Math.Min(22, satirH - 8);
        using var etFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        using var degFont = new Font("Segoe UI", 9f, FontStyle.Bold);

        int y = 0;
        foreach (var (etiket, deger, renk) in _veri)
        {
            int cy = y + satirH / 2;

            using (var bf = new SolidBrush(UiTema.Metin))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(etiket, etFont, bf, new RectangleF(4, cy - barYuk / 2f, etW - 6, barYuk), sf);

            // The track ends where the value column begins and is kept at least 10 pixels wide on
            // narrow panels.
            int trackW = Width - etW - degW - gap;
            if (trackW < 10)
                trackW = 10;
            // Bars are capped at the track width, so values above a fixed ceiling stop at full
            // width, and are at least 3 pixels wide, so zero or negative values still show a stub;
            // for example, track 300, max 200 and value 50 give 75.
            int barW = Math.Max(3, (int)Math.Min(trackW, (double)(deger / max) * trackW));

            var r = new Rectangle(etW, cy - barYuk / 2, barW, barYuk);
            using (var f = new SolidBrush(renk))
            using (var yol = UiTema.YuvarlakYol(r, Math.Min(5, barYuk / 2)))
                g.FillPath(f, yol);

            using (var vf = new SolidBrush(UiTema.Metin))
            using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                g.DrawString(deger.ToString(_degerFormat, tr) + " " + _birim, degFont, vf,
                    new RectangleF(Width - degW - gap, cy - barYuk / 2f, degW, barYuk), sf);

            y += satirH;
        }
    }
}
