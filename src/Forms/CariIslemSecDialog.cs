/*
 * Shows a modal picker of six current-account transaction types and returns the chosen type
 * number, or 0 when the user cancels or closes it. Sec builds the dialog. The constructor turns
 * each entry of Turler into a labelled button and hands the list to Kur for layout. A button click
 * or a digit key both end in Secildi, which stores the type in _secim and closes with OK. Sec
 * reads _secim only after an OK result, so a stale value is never returned.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari işlem türü seçimi: Kasa/Banka tahsilat-ödeme, borç / alacak dekontu
/// (<see cref="MuhasebeFisTuruKatalogu"/> 1–6). Seçilen fiş türü no'su döner; vazgeçilirse 0.
/// </summary>
public sealed class CariIslemSecDialog : Form
{
    /// <summary>
    /// The order matters: button i and key D1+i both pick Turler[i], so the "1." to "6." labels
    /// line up with the digit keys.
    /// </summary>
    private static readonly int[] Turler = { 1, 2, 3, 4, 5, 6 };
    private int _secim;

    public static int Sec(IWin32Window sahip, string baslik)
    {
        using var dlg = new CariIslemSecDialog(baslik);
        // Closing with the window's close box or Esc gives a non-OK result, so the caller gets 0.
        return dlg.ShowDialog(sahip) == DialogResult.OK ? dlg._secim : 0;
    }

    /// <summary>
    /// Each label is the position plus the catalogue name, e.g. the third entry reads "3. "
    /// followed by the name of type 3. The null-forgiving Bul assumes every listed type exists in
    /// the catalogue. The alacak flag from FisServis chooses the button's colour and suffix in Kur.
    /// </summary>
    private CariIslemSecDialog(string baslik) =>
        Kur(this, baslik, Turler.Select((tur, i) =>
            ($"{i + 1}. {MuhasebeFisTuruKatalogu.Bul(tur)!.Adi}", FisServis.AlacakMi(tur), (Action)(() => Secildi(tur)))).ToList());

    /// <summary>
    /// İşlem türü penceresini kurar: iki sütunlu tür düğmeleri ("(alacak)"/"(borç)" ekli), altta Vazgeç,
    /// üstte <paramref name="baslik"/>. Düğmeye basılınca öğenin <c>Secildi</c> eylemi çalışır.
    /// </summary>
    internal static void Kur(Form f, string baslik, IReadOnlyList<(string Metin, bool Alacak, Action Secildi)> dugmeler)
    {
        f.Text = "CyvoDor — Cari İşlem";
        f.StartPosition = FormStartPosition.CenterParent;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MinimizeBox = f.MaximizeBox = false;
        f.ShowInTaskbar = false;
        f.ClientSize = new Size(520, 360);
        f.BackColor = UiTema.Arkaplan;
        f.Font = new Font("Segoe UI", 10.5f);
        f.KeyPreview = true;

        // There are always two columns, with the row count rounded up: 6 buttons give 3 rows, and
        // 5 would also give 3 rows with the last cell left empty.
        var izgara = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = (dugmeler.Count + 1) / 2, Padding = new Padding(12) };
        izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // Rows share the height equally, e.g. 3 rows get 33.3 % each.
        for (int i = 0; i < izgara.RowCount; i++) izgara.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / izgara.RowCount));
        for (int i = 0; i < dugmeler.Count; i++)
        {
            var (metin, alacak, secildi) = dugmeler[i];
            // Alacak-side types (collections, credit notes) are green; debit-side ones amber.
            var b = new PosButton
            {
                Text = metin + (alacak ? "\n(alacak)" : "\n(borç)"), Dock = DockStyle.Fill, Margin = new Padding(6), Yaricap = 10,
                Renk = alacak ? UiTema.Basari : Color.FromArgb(217, 119, 6),
                RenkAlt = alacak ? UiTema.BasariKoyu : Color.FromArgb(146, 64, 14),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            };
            b.Click += (_, _) => secildi();
            // Buttons fill the grid row by row: i = 3 goes to column 1, row 1.
            izgara.Controls.Add(b, i % 2, i / 2);
        }

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 8) };
        var vazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
        vazgec.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        alt.Controls.Add(vazgec);

        // The fill grid is added first and the title bar last. WinForms docking then puts the
        // title at the top, the Vazgeç strip at the bottom and the grid in the space left between
        // them.
        f.Controls.Add(izgara);
        f.Controls.Add(alt);
        f.Controls.Add(UiTema.BaslikBar(f, baslik, 46));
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
        // Any other key keeps its default handling.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
