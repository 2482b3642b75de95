using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari işlem türü seçimi: Kasa/Banka tahsilat-ödeme, borç / alacak dekontu
/// (<see cref="MuhasebeFisTuruKatalogu"/> 1–6). Seçilen fiş türü no'su döner; vazgeçilirse 0.
/// </summary>
public sealed class CariIslemSecDialog : Form
{
    private static readonly int[] Turler = { 1, 2, 3, 4, 5, 6 };
    private int _secim;

    public static int Sec(IWin32Window sahip, string baslik)
    {
        using var dlg = new CariIslemSecDialog(baslik);
        return dlg.ShowDialog(sahip) == DialogResult.OK ? dlg._secim : 0;
    }

    private CariIslemSecDialog(string baslik)
    {
        Text = "CyvoDor — Cari İşlem";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(520, 360);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10.5f);
        KeyPreview = true;

        var izgara = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = Turler.Length / 2, Padding = new Padding(12) };
        izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        for (int i = 0; i < izgara.RowCount; i++) izgara.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / izgara.RowCount));
        for (int i = 0; i < Turler.Length; i++)
        {
            int tur = Turler[i];
            var t = MuhasebeFisTuruKatalogu.Bul(tur)!;
            // Alacak-side types (collections, credit notes) are green; debit-side ones amber.
            bool alacak = FisServis.AlacakMi(tur);
            var b = new PosButton
            {
                Text = $"{i + 1}. {t.Adi}" + (alacak ? "\n(alacak)" : "\n(borç)"), Dock = DockStyle.Fill, Margin = new Padding(6), Yaricap = 10,
                Renk = alacak ? UiTema.Basari : Color.FromArgb(217, 119, 6),
                RenkAlt = alacak ? UiTema.BasariKoyu : Color.FromArgb(146, 64, 14),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            };
            b.Click += (_, _) => Secildi(tur);
            izgara.Controls.Add(b, i % 2, i / 2);
        }

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 8) };
        var vazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        alt.Controls.Add(vazgec);

        Controls.Add(izgara);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, baslik, 46));
    }

    private void Secildi(int tur)
    {
        _secim = tur;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        // 1–6 pick the type with the keyboard.
        if (keyData is >= Keys.D1 and <= Keys.D6) { Secildi(Turler[keyData - Keys.D1]); return true; }
        if (keyData is >= Keys.NumPad1 and <= Keys.NumPad6) { Secildi(Turler[keyData - Keys.NumPad1]); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
