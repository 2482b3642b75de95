using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Pano KPI kartı: solda renkli şerit, üstte başlık, ortada büyük değer, altında kısa açıklama.
/// </summary>
internal sealed class KpiKart : Panel
{
    private readonly string _baslik;
    private readonly Color _renk;
    private string _deger = "—";
    private string _alt = "";

    public KpiKart(string baslik, Color renk)
    {
        _baslik = baslik;
        _renk = renk;
        BackColor = UiTema.Arkaplan;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Size = new Size(200, 92);
    }

    /// <summary>Değeri ve altındaki açıklamayı yazar (açıklama boş olabilir).</summary>
    public void Ayarla(string deger, string? alt = null)
    {
        _deger = string.IsNullOrEmpty(deger) ? "—" : deger;
        _alt = alt ?? "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        if (Width < 8 || Height < 8) return;

        var kart = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var yol = UiTema.YuvarlakYol(kart, 8))
        {
            using (var b = new SolidBrush(UiTema.Panel)) g.FillPath(b, yol);
            // The coloured strip is the card's left edge, clipped to the rounded shape.
            var onceki = g.Clip;
            g.SetClip(yol);
            using (var b = new SolidBrush(_renk)) g.FillRectangle(b, 0, 0, 5, Height);
            g.Clip = onceki;
            using var cerceve = new Pen(UiTema.Cizgi);
            g.DrawPath(cerceve, yol);
        }

        const int sol = 16;
        int w = Math.Max(10, Width - sol - 10);
        using var bicim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, HotkeyPrefix = HotkeyPrefix.None };
        var baslikFont = UiTema.FontAl(9f, FontStyle.Bold);
        var altFont = UiTema.FontAl(8.5f, FontStyle.Regular);
        float baslikH = baslikFont.GetHeight(g);
        float altH = _alt.Length > 0 ? altFont.GetHeight(g) : 0;
        float ust = 10;
        using (var b = new SolidBrush(UiTema.MetinSoluk))
            g.DrawString(_baslik, baslikFont, b, new RectangleF(sol, ust, w, baslikH + 2), bicim);

        // The value font shrinks until the text fits the card width (long names, big amounts).
        float degerAlan = Height - ust - baslikH - altH - 14;
        // Rounded to whole points, so the shared font cache holds only a few sizes.
        float pt = (float)Math.Round(Math.Max(9f, Math.Min(20f, degerAlan * 0.55f)));
        Font degerFont = UiTema.FontAl(pt, FontStyle.Bold);
        while (pt > 9f && g.MeasureString(_deger, degerFont).Width > w)
        {
            pt -= 1f;
            degerFont = UiTema.FontAl(pt, FontStyle.Bold);
        }
        float degerH = degerFont.GetHeight(g);
        float degerY = ust + baslikH + 2 + Math.Max(0, (degerAlan - degerH) / 2f);
        using (var b = new SolidBrush(UiTema.Koyult(_renk, 10)))
            g.DrawString(_deger, degerFont, b, new RectangleF(sol, degerY, w, degerH + 2), bicim);

        if (altH > 0)
            using (var b = new SolidBrush(UiTema.MetinSoluk))
                g.DrawString(_alt, altFont, b, new RectangleF(sol, Height - altH - 9, w, altH + 2), bicim);
    }
}
