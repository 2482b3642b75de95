/*
 * Draws a waiting indicator: a faint full ring with a 100-degree blue arc turning over it, an
 * optional emblem inside and a message below. A UI-thread timer ticks every 30 ms and advances the
 * arc 9 degrees, so one turn takes 40 ticks, about 1.2 s. A Region cuts the panel down to the ring
 * and the message strip. Baslat centres the panel in its parent, shows it and starts the timer.
 * Bitir stops the timer and hides the panel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Bekletme spinner'ı — ebeveyninin ortasında, altında bir mesajla birlikte dönen halka.
/// </summary>
public sealed class NovaSpinner : Panel
{
    private const int MetinYuksekligi = 34; // spinnerın altındaki mesaj için ayrılan alan (px)
    private readonly int _boyut;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private float _aci;
    private string _mesaj;

    public NovaSpinner(string mesaj = "Lütfen bekleyin…", int boyut = 96)
    {
        _mesaj = mesaj;
        _boyut = boyut;
        // With the default size of 96, the panel is 120 by 138 pixels.
        Size = new Size(_boyut + 24, _boyut + MetinYuksekligi + 8);
        BackColor = UiTema.Arkaplan;
        Visible = false;
        DoubleBuffered = true;
        // The region is built once from the size fixed here; nothing else in the class changes the
        // size.
        BolgeAyarla();
        _timer.Tick += (_, _) => { _aci = (_aci + 9f) % 360f; Invalidate(); };
    }

    /// <summary>Sadece halka + mesaj alanını gösteren bölgeyi ayarlar.</summary>
    private void BolgeAyarla()
    {
        Point merkez = new(Width / 2, _boyut / 2 + 4);
        using var yol = new GraphicsPath();
        // The clip ellipse is 6 pixels wider than the ring on each side, so the 6-pixel pen stroke
        // is not cut off.
        yol.AddEllipse(merkez.X - _boyut / 2 - 6, merkez.Y - _boyut / 2 - 6, _boyut + 12, _boyut + 12);
        // The message strip starts 4 pixels below the ring. With size 96 the ring centre is at y
        // 52, so the strip spans 52 + 48 + 4 = 104 to 138, the panel's full height.
        yol.AddRectangle(new Rectangle(0, merkez.Y + _boyut / 2 + 4, Width, MetinYuksekligi));
        Region = new Region(yol);
    }

    /// <summary>Mesajı değiştirip spinneri ebeveynin ortasında gösterir.</summary>
    public void Baslat(string? mesaj = null)
    {
        if (mesaj is not null) _mesaj = mesaj;
        // Without a parent, the location stays unchanged and only visibility and the timer change.
        if (Parent != null)
            Location = new Point((Parent.ClientSize.Width - Width) / 2, (Parent.ClientSize.Height - Height) / 2);
        BringToFront();
        Visible = true;
        _timer.Start();
    }

    public void Bitir()
    {
        _timer.Stop();
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Point merkez = new(Width / 2, _boyut / 2 + 4);
        var disCerceve = new Rectangle(merkez.X - _boyut / 2, merkez.Y - _boyut / 2, _boyut, _boyut);

        using var arkaPlan = new Pen(Color.FromArgb(60, 255, 255, 255), 6);
        g.DrawEllipse(arkaPlan, disCerceve);
        using var onPunta = new Pen(Color.FromArgb(59, 130, 246), 6) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(onPunta, disCerceve, _aci, 100f);

        // Halkanın içine, varsa uygulamanın amblemi.
        Image? amblem = UiTema.Amblem;
        if (amblem != null)
        {
            // The emblem is the ring size minus the message height, for example 96 - 34 = 62
            // pixels, centred in the ring.
            int ambBoy = _boyut - MetinYuksekligi;
            g.DrawImage(amblem, merkez.X - ambBoy / 2, merkez.Y - ambBoy / 2, ambBoy, ambBoy);
        }

        if (_mesaj.Length > 0)
        {
            using var fircaMetin = new SolidBrush(Color.White);
            using var fontMetin = new Font("Segoe UI", 10F, FontStyle.Bold);
            SizeF metinBoyut = g.MeasureString(_mesaj, fontMetin);
            // The text top is the centre plus the radius plus 14, which is 114 for size 96, inside
            // the 104–138 strip.
            g.DrawString(_mesaj, fontMetin, fircaMetin,
                (Width - metinBoyut.Width) / 2f,
                merkez.Y + _boyut / 2f + 14f);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is released together with the panel, so a disposed spinner no longer ticks.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
