/*
 * A modal picker for a spa service stock item. The static Sec shows the dialog and returns the
 * chosen SpaStok only when it closes with OK, otherwise null. Doldur loads items for the search
 * text into _liste and rebuilds the grid in the same order, so a grid row index is also the list
 * index the private Sec(int) uses.
 */
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Spa satışı için stok (hizmet) seçimi.</summary>
    internal sealed class SpaStokSecDialog : Form
    {
        private readonly TextBox _ara;
        private readonly DataGridView _grid;
        private List<SpaStok> _liste = new();
        private SpaStok? _secilen;

        public static SpaStok? Sec(IWin32Window sahip)
        {
            // The using disposes the dialog after ShowDialog returns, and _secilen is read before
            // that happens.
            using var d = new SpaStokSecDialog();
            return d.ShowDialog(sahip) == DialogResult.OK ? d._secilen : null;
        }

        private SpaStokSecDialog()
        {
            _ara = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 11) }; UiTema.Ipucu(_ara, "Hizmet / stok adı veya kodu… (Enter)");
            _grid = new DataGridView { Dock = DockStyle.Fill };   // üstte arama kutusu — grid en üste yapışmasın
            Text = "CyvoDor — Hizmet / Stok Seç";
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(720, 480);
            BackColor = UiTema.Arkaplan; Font = new Font("Segoe UI", 10F); KeyPreview = true;
            MinimizeBox = MaximizeBox = false;

            EmlakUi.GridHazirla(_grid, false);
            UretimUi.Kol(_grid, "kodu", "Kodu", 14, true, DataGridViewContentAlignment.MiddleLeft, null);
            UretimUi.Kol(_grid, "adi", "Adı", 40, true, DataGridViewContentAlignment.MiddleLeft, null);
            UretimUi.Kol(_grid, "fiyat", "Fiyat", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
            UretimUi.Kol(_grid, "dvz", "Dvz", 6, true, DataGridViewContentAlignment.MiddleCenter, null);
            UretimUi.Kol(_grid, "sure", "Süre", 6, true, DataGridViewContentAlignment.MiddleRight, null);
            IzgaraGenislikHafiza.Bagla(_grid, "SpaStokSec");
            // A header click gives RowIndex -1 and is ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(e.RowIndex); };
            _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return && _grid.CurrentRow != null) { e.Handled = true; Sec(_grid.CurrentRow.Index); } };
            _ara.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Doldur(); } else if (e.KeyCode == Keys.Down) { e.Handled = true; _grid.Focus(); } };
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
            // The Fill grid is added before the Top box, so the box is docked first and the grid
            // fills the area under it.
            Controls.Add(_grid); Controls.Add(_ara);
            Load += (_, _) => { Doldur(); _ara.Focus(); };
        }

        private void Doldur()
        {
            // On failure a warning is shown and the method returns before clearing, so the
            // previous list and grid stay matched.
            try { _liste = SpaServis.SatisStoklari("", 0, _ara.Text); }
            catch (Exception ex) { Mesaj.Uyari(this, ex.Message, "CyvoDor"); return; }
            _grid.Rows.Clear();
            // Only the first entry of Fiyat and of Doviz is shown.
            foreach (var s in _liste) _grid.Rows.Add(s.Kodu, s.Adi, s.Fiyat[0], s.Doviz[0], s.Sure);
        }

        private void Sec(int ix)
        {
            // An out-of-range index is ignored and leaves the dialog open.
            if (ix < 0 || ix >= _liste.Count) return;
            _secilen = _liste[ix];
            DialogResult = DialogResult.OK;
        }
    }
}
