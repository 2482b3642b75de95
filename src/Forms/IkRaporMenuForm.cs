/*
 * Shows the HR report catalogue as scrolling tiles followed by a back tile. Reports are not opened
 * here: each tile hands its Anahtar, Ad and Olustur factory to the caller's sekmeAc callback. The
 * back tile and Escape both close the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Renkli kart katalogu — İK raporları.</summary>
public sealed class IkRaporMenuForm : Form
{
    public IkRaporMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — İK Raporları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var tablo = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan, AutoScroll = true,
        };

        RaporKatalogu.KarolariEkle(tablo, "İK Raporları", rapor => sekmeAc(rapor.Anahtar, rapor.Ad, rapor.Olustur));

        var geri = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        geri.Click += (_, _) => Close();
        tablo.Controls.Add(geri);

        Controls.Add(tablo);
        Controls.Add(UiTema.BaslikBar(this, "İK Raporları"));
    }

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // Escape is consumed so the menu closes whichever tile has focus; other keys keep default
        // handling.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
