/*
 * Shows a modal dialog that asks two things: whether a discount applies to the selected line or to
 * the whole bill, and whether it is given as a percentage or as a target total. Sec shows the
 * dialog and returns both choices as a pair, or null if the user cancels. Each choice is kept in a
 * constructor local. Every option button sets one of these locals, puts a dot in front of its own
 * text and rechecks whether Continue may be enabled. Only the Continue handler copies the locals
 * into _secim and closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Ürün bazlı mı adisyon bazlı mı + yüzde mi tutar mı seçimi.
    /// </summary>
    public sealed class RestoranIndirimSecDialog : Form
    {
        /// <summary>
        /// Stays null until Continue runs with both choices set, so a cancelled dialog never
        /// carries a partial pair.
        /// </summary>
        private (string Kapsam, string Mod)? _secim; // Kapsam: URUN/ADISYON, Mod: ORAN/TUTAR

        public static (string Kapsam, string Mod)? Sec(IWin32Window sahip)
        {
            using var dlg = new RestoranIndirimSecDialog();
            // Any result other than OK (Escape, the cancel button or closing the window) returns
            // null, so callers must test for null before reading the pair.
            if (dlg.ShowDialog(sahip) != DialogResult.OK) return null;
            return dlg._secim;
        }

        private RestoranIndirimSecDialog()
        {
            Text = "CyvoDor — İndirim";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 340);
            BackColor = UiTema.Arkaplan;
            Font = new Font("Segoe UI", 10F);
            KeyPreview = true;

            var baslikPanel = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
            baslikPanel.Controls.Add(new Label
            {
                Text = "İndirim — Kapsam ve Mod Seçin",
                ForeColor = Color.White, AutoSize = true,
                Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                Location = new Point(12, 12)
            });

            // Kapsam seçimi
            var kapsamLabel = new Label
            {
                Text = "Kapsam", Dock = DockStyle.Top, Height = 24, Padding = new Padding(16, 6, 0, 0),
                ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            var kapsamTab = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 70, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(16, 0, 16, 0)
            };
            // Two 50% columns make each pair of option buttons share the row width equally.
            for (int i = 0; i < 2; i++) kapsamTab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            // Mod seçimi
            var modLabel = new Label
            {
                Text = "Mod", Dock = DockStyle.Top, Height = 24, Padding = new Padding(16, 6, 0, 0),
                ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            var modTab = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 70, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(16, 0, 16, 0)
            };
            for (int i = 0; i < 2; i++) modTab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            // The click lambdas capture these locals, so they hold the choices while the dialog is
            // open.
            string? secKapsam = null, secMod = null;
            PosButton devamBtn = new() { Text = "Devam Et", Dock = DockStyle.Fill, Margin = new Padding(16, 10, 16, 0), Yaricap = 10, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Enabled = false };

            // Runs after every option click. For example, after picking only "% İndirim",
            // secKapsam is still null, so Continue stays disabled.
            void Guncelle() => devamBtn.Enabled = secKapsam != null && secMod != null;

            var urunBtn = Btn(kapsamTab, 0, "Ürün Bazlı\n(seçili satır)", Color.FromArgb(190, 24, 93), Color.FromArgb(157, 23, 77));
            var adisyonBtn = Btn(kapsamTab, 1, "Adisyon Bazlı\n(tüm hesap)", UiTema.Mor, UiTema.Koyult(UiTema.Mor, 30));
            var oranBtn = Btn(modTab, 0, "% İndirim\n(oran girin)", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144));
            var tutarBtn = Btn(modTab, 1, "Son Tutar\n(hedef tutar girin)", Color.FromArgb(101, 163, 13), Color.FromArgb(63, 98, 18));

            urunBtn.Click += (_, _) => { secKapsam = "URUN"; SecimGuncelle(urunBtn, adisyonBtn); Guncelle(); };
            adisyonBtn.Click += (_, _) => { secKapsam = "ADISYON"; SecimGuncelle(adisyonBtn, urunBtn); Guncelle(); };
            oranBtn.Click += (_, _) => { secMod = "ORAN"; SecimGuncelle(oranBtn, tutarBtn); Guncelle(); };
            tutarBtn.Click += (_, _) => { secMod = "TUTAR"; SecimGuncelle(tutarBtn, oranBtn); Guncelle(); };

            devamBtn.Click += (_, _) =>
            {
                // Makes sure _secim is only ever assigned a complete pair.
                if (secKapsam == null || secMod == null) return;
                _secim = (secKapsam, secMod);
                DialogResult = DialogResult.OK;
                Close();
            };

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 8) };
            var vazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
            vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            alt.Controls.Add(vazgec);

            // Docked controls are laid out in reverse of the order they are added. The header,
            // added last, takes the top edge first, then the bottom bar takes the bottom edge. The
            // labels and grids then stack downward, and devamBtn, added first, fills the space
            // left over.
            Controls.Add(devamBtn);
            Controls.Add(modTab);
            Controls.Add(modLabel);
            Controls.Add(kapsamTab);
            Controls.Add(kapsamLabel);
            Controls.Add(alt);
            Controls.Add(baslikPanel);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // KeyPreview is on and this runs before the focused control sees the key, so Escape
            // cancels from anywhere in the dialog. Returning true stops any further handling of
            // the key.
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Removing the marker before adding it back keeps repeated clicks on the same button from
        /// stacking "● ● ". Clearing the other button moves the mark when the user switches
        /// options.
        /// </summary>
        private static void SecimGuncelle(PosButton secili, PosButton diger)
        {
            // Seçili olanı metnin başındaki işaretle belirt
            secili.Text = "● " + secili.Text.Replace("● ", "");
            diger.Text = diger.Text.Replace("● ", "");
        }

        /// <summary>
        /// Puts the button in column kol of row 0 of the grid. The "\n" in the caption text gives a
        /// two-line label.
        /// </summary>
        internal static PosButton Btn(TableLayoutPanel izgara, int kol, string metin, Color renk, Color alt)
        {
            var b = new PosButton
            {
                Text = metin, Dock = DockStyle.Fill, Margin = new Padding(6), Yaricap = 10,
                Renk = renk, RenkAlt = alt, UstMetin = Color.White,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold)
            };
            izgara.Controls.Add(b, kol, 0);
            return b;
        }
    }
}
