/*
 * Shows the HR definitions menu as a scrolling tile grid. The tiles are filled from the
 * RaporKatalogu entries under "İK Tanımları", and each tile hands its key, name and form factory
 * to the sekmeAc callback supplied by the caller. A final back tile and the Escape key both close
 * the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// İK tanım menüsü — diğer menülerle aynı <see cref="RaporKatalogu"/> kart ızgarası. Yeni ekran bu listeye satır
/// eklenerek sokulur; menüye elle düğme yazılmaz.
/// </summary>
public sealed class IkTanimMenuForm : Form
{
    public IkTanimMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — İK Tanımları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var izgara = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8),
            BackColor = UiTema.Arkaplan, AutoScroll = true
        };
        // The menu never builds a screen itself. r.Olustur is passed to sekmeAc unevaluated, so
        // the caller decides when the form is created.
        RaporKatalogu.KarolariEkle(izgara, "İK Tanımları",
            r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));

        var geri = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        geri.Click += (_, _) => Close();
        izgara.Controls.Add(geri);

        Controls.Add(izgara);
        Controls.Add(UiTema.BaslikBar(this, "İK Tanımları", 46));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // This catches Escape before the focused control handles the key. Returning true stops any
        // further handling after Close.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
