/*
 * Builds the technical service reports entry page. The report catalogue's tiles go into a flow
 * panel, and a back tile is added after them. Choosing a report tile hands its key, name and form
 * factory to the caller's sekmeAc callback. The back tile and the Escape key both close the page.
 */
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Teknik Servis Raporları — rapor koleksiyonunu gösteren giriş sayfası.
/// </summary>
public sealed class TeknikServisRaporMenuForm : Form
{
    public TeknikServisRaporMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — Teknik Servis Raporları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 14, 16, 8),
            BackColor = UiTema.Arkaplan
        };
        var c = panel;
        // Each report tile forwards its key, title and factory so the caller can open or focus the
        // report tab; this page never creates the report form itself.
        RaporKatalogu.KarolariEkle(c, "Teknik Servis Raporları", r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));

        var geri = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        geri.Click += (_, _) => Close();
        c.Controls.Add(geri);

        Controls.Add(panel);
        Controls.Add(UiTema.BaslikBar(this, "Teknik Servis Raporları"));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the page and is reported as handled; every other key goes through normal
        // processing.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
