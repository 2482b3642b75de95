/*
 * Fixed-size modal dialog that lists release notes from Surum.Notlar, each release shown as a
 * coloured header label followed by wrapped bullet labels. Icerik places every label by hand on a
 * scrollable panel, moving a running y offset down by each label's measured height.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Sürüm geçmişi (salt okunur).</summary>
public sealed class SurumNotlariForm : Form
{
    public SurumNotlariForm()
    {
        Text = "CyvoDor — Sürüm Notları";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(640, 560);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        // The filled content panel is added before the bottom and title bars, so those two are
        // docked first and the content takes only the space left over.
        Controls.Add(Icerik());
        Controls.Add(AltBar());
        Controls.Add(UiTema.BaslikBar(this, "Sürüm Notları — CyvoDor v2.86", 46));
    }

    private Control Icerik()
    {
        var pnl = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Panel, Padding = new Padding(0) };
        // The width leaves 36 pixels of margin plus room for the vertical scrollbar; y starts 14
        // pixels from the top.
        int w = ClientSize.Width - 36 - SystemInformation.VerticalScrollBarWidth, y = 14;
        foreach (var n in Surum.Notlar)
        {
            var baslik = new Label
            {
                Text = $"  v{n.SurumNo}   ·   {n.Tarih}   —   {n.Baslik}",
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                BackColor = UiTema.Marka, ForeColor = Color.White,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            baslik.SetBounds(18, y, w, 32);
            pnl.Controls.Add(baslik);
            // A 32-pixel header plus an 8-pixel gap.
            y += 40;
            foreach (var m in n.Maddeler)
            {
                var lbl = new Label
                {
                    Text = (char)0x2022 + "  " + m, AutoSize = true,
                    MaximumSize = new Size(w - 12, 0), ForeColor = UiTema.Metin,
                    Font = new Font("Segoe UI", 9.75f), Location = new Point(28, y)
                };
                pnl.Controls.Add(lbl);
                // Moves down by the wrapped height of the label plus 7 pixels.
                y += lbl.GetPreferredSize(new Size(w - 12, 0)).Height + 7;
            }
            // Extra space before the next release.
            y += 14;
        }
        return pnl;
    }

    private Panel AltBar()
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = UiTema.Panel, Padding = new Padding(16, 8, 16, 10) };
        var tamam = new PosButton
        {
            Text = "TAMAM", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right, Width = 160, Font = new Font("Segoe UI", 11f, FontStyle.Bold)
        };
        tamam.Click += (_, _) => Close();
        bar.Controls.Add(tamam);
        return bar;
    }
}
