/*
 * Lists several central-database results for one barcode and returns the one the user picks, or
 * null on cancel. Sec shows the dialog modally; a pick made through Tamam is stored in _secili,
 * and Sec returns it only when the dialog ends with OK.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Merkez ürün veritabanında bir barkoda birden çok sonuç geldiğinde seçim penceresi.</summary>
public sealed class MerkezSonucSecDialog : Form
{
    private readonly DataGridView _grid = new();
    private readonly List<BarkodServis.MerkezSonuc> _liste;
    /// <summary>
    /// Set by the selection callback passed in Tamam; Sec reads it only on OK.
    /// </summary>
    private BarkodServis.MerkezSonuc? _secili;

    /// <summary>Seçilen sonucu, vazgeçilirse null döner.</summary>
    public static BarkodServis.MerkezSonuc? Sec(IWin32Window sahip, List<BarkodServis.MerkezSonuc> liste)
    {
        using var d = new MerkezSonucSecDialog(liste);
        return d.ShowDialog(sahip) == DialogResult.OK ? d._secili : null;
    }

    private MerkezSonucSecDialog(List<BarkodServis.MerkezSonuc> liste)
    {
        _liste = liste;
        Text = "CyvoDor — Merkez Sonuçları";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(640, 380);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        // Sorting is disabled, so grid rows stay in the same order as _liste.
        foreach (var (b, w) in new[] { ("Ürün Adı", 50), ("Barkod", 22), ("Birim", 10), ("Fiyat", 18) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var s in liste) _grid.Rows.Add(s.Adi, s.Barkod, s.Birim, s.FiyatGoster);
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
        // Enter is marked handled so the grid does not act on it as a navigation key; the pick is
        // taken instead.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Tamam(); } };

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
        var sec = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30), Dock = DockStyle.Right, Width = 130 };
        sec.Click += (_, _) => Tamam();
        var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Right, Width = 110 };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        alt.Controls.Add(sec);
        alt.Controls.Add(vazgec);
        // Docked controls are laid out in reverse of the order they are added. The title bar
        // therefore takes the top, the button panel the bottom, and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "Merkez Veritabanı — Ürün Seç"));
    }

    private void Tamam() => OdemeForm.CariSecDialog.SatirSec(this, _grid, _liste, s => _secili = s);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape cancels from anywhere in the dialog, so Sec returns null.
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
