namespace ElmeMex.Masaustu.Forms.Restoran;

/// <summary>Restoran POS > Restoran Raporları: katalogdaki "Restoran Raporları" grubunun karoları.</summary>
public sealed class RestoranRaporMenuForm : Form
{
    public RestoranRaporMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — Restoran Raporları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);

        var grid = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan, AutoScroll = true };
        // Modal işaretli raporlar pencere olarak, diğerleri sekmede açılır.
        RaporKatalogu.KarolariEkle(grid, RaporKatalogu.GrupRestoran, r =>
        {
            if (!r.Modal) { sekmeAc(r.Anahtar, r.Ad, r.Olustur); return; }
            try { using var f = r.Olustur(); f.WindowState = FormWindowState.Maximized; f.ShowDialog(this); }
            catch (Exception ex) { Mesaj.Hata(this, "“" + r.Ad + "” açılamadı:\n" + ex.Message, "CyvoDor"); }
        });

        var geri = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        geri.Click += (_, _) => Close();
        grid.Controls.Add(geri);

        Controls.Add(grid);
        Controls.Add(UiTema.BaslikBar(this, "Restoran Raporları"));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
