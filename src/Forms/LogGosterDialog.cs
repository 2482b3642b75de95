/*
 * Shows the log rows for one record in a modal dialog. Goster reads the rows through the supplied
 * reader or through LogServis.Kayitlar. If the read fails it shows an error message and opens no
 * dialog; otherwise it builds the form and shows it modally. The constructor picks and orders the
 * grid columns from the returned table and binds the table. It lays out a header, the grid, and a
 * footer with the row count and a close button, and Esc closes the form from anywhere.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Bir kaydın işlem geçmişi (NOVALOG): kim, ne zaman, hangi bilgisayarda, ne yaptı. Varsayılan okuyucu
/// <see cref="LogServis.Kayitlar"/>; ekran kendi okuyucusunu verebilir (ör. merkez veritabanındaki firma logu).
/// </summary>
public sealed class LogGosterDialog : Form
{
    /// <summary>
    /// DateTime cells are formatted with this Turkish culture whatever the machine's current
    /// culture is, so the culture-dependent time separator in the format string comes from tr-TR.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Bilinen kolonlar bu sırayla ve bu başlıklarla; tabloda olmayanlar atlanır, bilinmeyenler adıyla gösterilir.</summary>
    private static readonly (string Ad, string Baslik, int Agirlik)[] Bilinen =
    {
        ("SAAT", "Tarih / Saat", 16),
        ("ISLEM", "İşlem", 12),
        ("KULLANICI", "Kullanıcı", 16),
        ("BILGISAYARADI", "Bilgisayar", 14),
        ("ACIKLAMA", "Açıklama", 42),
    };

    /// <summary>
    /// Gets only the columns built in the constructor, because automatic column generation is
    /// turned off there.
    /// </summary>
    private readonly DataGridView _grid = new();

    public static void Goster(IWin32Window? sahip, string kaynak, int id, string ozet, Func<string, int, DataTable>? ozelOkuyucu = null)
    {
        DataTable tablo;
        try
        {
            // A custom reader takes the same source name and id as the default reader, so the rest
            // of the dialog works the same with either.
            tablo = ozelOkuyucu != null ? ozelOkuyucu(kaynak, id) : LogServis.Kayitlar(kaynak, id);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(sahip, "Log kayıtları okunamadı:\n" + ex.Message);
            return;
        }
        // A null table from the reader becomes an empty one, which gives no columns and the "no
        // log found" text; the using disposes the form once the modal call returns.
        using var f = new LogGosterDialog(kaynak, id, ozet, tablo ?? new DataTable());
        if (sahip == null) f.ShowDialog(); else f.ShowDialog(sahip);
    }

    private LogGosterDialog(string kaynak, int id, string ozet, DataTable tablo)
    {
        Text = $"CyvoDor — Log Kayıtları ({kaynak} #{id})";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(980, 560);
        MinimumSize = new Size(640, 360);

        var baslikPanel = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiTema.Marka };
        baslikPanel.Controls.Add(new Label
        {
            Text = "Log Kayıtları", ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold), Location = new Point(14, 6)
        });
        // UseMnemonic is off so an ampersand in the summary is shown as typed rather than turned
        // into an access key; a blank summary leaves only the source and id.
        baslikPanel.Controls.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(ozet) ? $"{kaynak} #{id}" : $"{ozet}   ·   {kaynak} #{id}",
            ForeColor = UiTema.Karistir(Color.White, UiTema.Marka, 0.25f), AutoSize = true, UseMnemonic = false,
            Font = new Font("Segoe UI", 9.5f), Location = new Point(16, 36)
        });

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.RowTemplate.Height = 28;
        _grid.ColumnHeadersHeight = 32;
        // Known columns first in a fixed order, then any other column the reader returned (the id
        // column is left out).
        bool BilinenMi(string ad) => Bilinen.Any(b => b.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
        // Example: a table with MODUL, KULLANICI, NOVALOGID and SAAT gives SAAT, KULLANICI, then
        // MODUL, because the known order wins over the table's order and known names the table
        // lacks are skipped.
        var kolonlar = Bilinen.Select(b => b.Ad).Where(tablo.Columns.Contains).ToList();
        kolonlar.AddRange(tablo.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
            .Where(c => !BilinenMi(c) && !c.Equals("NOVALOGID", StringComparison.OrdinalIgnoreCase)));
        foreach (string ad in kolonlar)
        {
            var bilinen = Bilinen.FirstOrDefault(b => b.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on the tuple array returns a default tuple whose Ad is null for an
            // unknown name, so such columns get their raw name as header and a weight of 14.
            string baslik = bilinen.Ad is null ? ad : bilinen.Baslik;
            int agirlik = bilinen.Ad is null ? 14 : bilinen.Agirlik;
            var k = new DataGridViewTextBoxColumn { Name = ad, DataPropertyName = ad, HeaderText = baslik, FillWeight = agirlik };
            // Only DateTime-typed columns get the date format; a time held as text is shown as
            // stored.
            if (tablo.Columns[ad].DataType == typeof(DateTime))
            {
                k.DefaultCellStyle.Format = "dd.MM.yyyy HH:mm:ss";
                k.DefaultCellStyle.FormatProvider = Tr;
            }
            // Wrapping here, together with AutoSizeRowsMode AllCells below, lets a long
            // description grow its row beyond the 28-pixel template height.
            if (ad.Equals("ACIKLAMA", StringComparison.OrdinalIgnoreCase))
                k.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.Columns.Add(k);
        }
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        // Bound after the columns exist, so each column picks up its data through
        // DataPropertyName.
        _grid.DataSource = tablo;

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(14, 9, 14, 9) };
        var sayi = new Label
        {
            Text = tablo.Rows.Count == 0 ? "Bu kayıt için log bulunamadı." : $"{tablo.Rows.Count} kayıt (en yeni üstte)",
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        var kapat = new PosButton { Text = "Kapat (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
        kapat.Click += (_, _) => Close();
        alt.Controls.Add(sayi);
        alt.Controls.Add(kapat);

        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 4), BackColor = UiTema.Panel };
        orta.Controls.Add(_grid);
        // The Fill panel is added before the bottom and top panels because WinForms docks the
        // last-added controls first, so the header and footer take their strips and the grid gets
        // what remains.
        Controls.Add(orta);
        Controls.Add(alt);
        Controls.Add(baslikPanel);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled here, before the focused grid sees the key, so Esc closes the dialog whichever
        // control has focus.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
