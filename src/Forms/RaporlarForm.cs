/*
 * Builds a window of report tiles; clicking a tile hands its key, name and form factory to the
 * caller's sekmeAc callback. A second tile group appears only when muhasebe is true, and a back
 * tile or Escape closes the window.
 */
namespace ElmeMex.Masaustu.Forms;

public sealed class RaporlarForm : Form
{
    public RaporlarForm(Action<string, string, Func<Form>> sekmeAc, bool muhasebe = false)
    {
        Text = "CyvoDor — Raporlar";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);

        var karolar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 14, 16, 8),
            BackColor = UiTema.Arkaplan,
        };

        // Tiles do not open reports themselves; each click only forwards the entry to sekmeAc.
        RaporKatalogu.KarolariEkle(karolar, "Raporlar",
            r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));

        if (muhasebe)
            RaporKatalogu.KarolariEkle(karolar, "Muhasebe Raporları",
                r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));

        var geri = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        geri.Click += (_, _) => Close();
        karolar.Controls.Add(geri);

        Controls.Add(karolar);
        Controls.Add(UiTema.BaslikBar(this, muhasebe ? "Muhasebe Raporları" : "Satış Raporları", 46, null));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks Escape as handled, so it is not passed on to the focused control.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
