/*
 * Shows a window of payroll report tiles taken from the report catalogue, plus a back tile.
 * Clicking a report tile passes its key, title and form factory to the tab-opening callback. The
 * back tile and the Escape key both close the window.
 */
using ElmeMex.Masaustu.Rapor;
using System;
using System.Drawing;
using ElmeMex.Masaustu.IK;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Bordro ekranlarından "Raporlar" Menüsü.</summary>
    public sealed class IkBordroRaporMenuForm : Form
    {
        public IkBordroRaporMenuForm(Action<string, string, Func<Form>> sekmeAc)
        {
            Text = Program.Baslik + " — Bordro Raporları";
            KeyPreview = true;
            BackColor = UiTema.Arkaplan;
            Font = new Font("Segoe UI", 10f);

            var wrap = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan, AutoScroll = true };
            // Each catalogue entry in the "Bordro Raporları" group becomes a tile, and its
            // Anahtar, Ad and Olustur go straight to sekmeAc.
            RaporKatalogu.KarolariEkle(wrap, "Bordro Raporları", r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));
            var back = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
            back.Click += (_, _) => Close();
            wrap.Controls.Add(back);
            Controls.Add(wrap);
            Controls.Add(UiTema.BaslikBar(this, "Bordro Raporları"));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window and returns true so the key is not processed any further.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
