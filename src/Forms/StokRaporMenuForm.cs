/*
 * Shows the Stock > Reports menu as a flow of tiles. RaporKatalogu adds one tile per report, and
 * clicking a tile passes its key, title and form factory to the sekmeAc callback. A final back
 * tile closes the form, and Escape also closes it via ProcessCmdKey.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Masaüstü — Stok > Raporlar menüsü: katalogdaki her stok raporu için bir karo.
/// Karo eklemek = RaporKatalogu'na bir tek kayıt (tek kaynak).</summary>
public sealed class StokRaporMenuForm : Form
{
    public StokRaporMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — Stok Raporları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);

        var grid = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan };
        RaporKatalogu.KarolariEkle(grid, "Stok Raporları", r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));

        // The back tile is added after the catalogue tiles, so it always appears last in the flow.
        var back = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        back.Click += (_, _) => Close();
        grid.Controls.Add(back);

        Controls.Add(grid);
        Controls.Add(UiTema.BaslikBar(this, "Stok Raporları"));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is caught here before the focused control sees it, closes the menu and is
        // reported as handled.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
