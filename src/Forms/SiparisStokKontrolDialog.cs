/*
 * Shows a read-only table that compares each ordered product with depot, reserved and all-depot
 * stock, plus the producible quantity when production is active, and it counts the lines that
 * cannot be covered. Everything is built in the constructor from the Satir list passed in; the
 * dialog loads nothing itself. Lines that are short turn red, and the bottom label reports how
 * many there are. Escape or the Kapat button closes the dialog.
 */
using System.Globalization;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Sipariş stok kontrolü: her ürün için sipariş miktarı, seçili depodaki bakiye / rezerve /
/// kullanılabilir, tüm depolarda kullanılabilir ve (üretim modülünde) reçeteyle üretilebilir
/// miktar. Karşılanamayan satırlar kırmızı gösterilir.
/// </summary>
public sealed class SiparisStokKontrolDialog : Form
{
    /// <param name="Uretilebilir">Reçeteyle üretilebilir miktar; null = üretim bilgisi yok, -1 = reçete yok.</param>
    /// <param name="DepoBakiye">null = bakiye okunamadı (kullanılabilir değerler de null olur).</param>
    public sealed record Satir(string Adi, string Birim, decimal Miktar, decimal? DepoBakiye, decimal DepoRezerve,
        decimal? DepoKullanilabilir, decimal? TumKullanilabilir, int RezerveSiparis, decimal? Uretilebilir);

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public SiparisStokKontrolDialog(List<Satir> satirlar, string depoAdi, bool uretimAktif)
    {
        Text = "CyvoDor — Sipariş Stok Kontrolü";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;

        var g = new DataGridView();
        UiTema.IzgaraStil(g);
        g.Dock = DockStyle.Fill;
        g.ReadOnly = true;
        g.AllowUserToAddRows = false;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Only the depot balance header carries the depot name. Üretilebilir is appended last and
        // only when production is active, so each row's cell list must add its value in the same
        // position.
        var kolonlar = new List<(string, int)> { ("Ürün", 28), ("Birim", 7), ("Sipariş", 9), ($"Depo Bakiye ({depoAdi})", 12), ("Depo Rezerve", 10),
            ("Depo Kullanılabilir", 11), ("Tüm Depolar Kull.", 11), ("Rezerve Sipariş", 10) };
        if (uretimAktif) kolonlar.Add(("Üretilebilir", 10));
        foreach (var (b, w) in kolonlar)
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = b is "Ürün" or "Birim" ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight } });

        int eksik = 0;
        foreach (Satir s in satirlar)
        {
            // N renders null quantities as "?", so an unreadable depot balance shows "?" rather
            // than zero.
            var hucreler = new List<object> { s.Adi, s.Birim, N(s.Miktar), N(s.DepoBakiye), N(s.DepoRezerve), N(s.DepoKullanilabilir),
                N(s.TumKullanilabilir), s.RezerveSiparis.ToString() };
            // The producible cell is blank for null, "reçete yok" for any negative value, and a
            // formatted number otherwise.
            if (uretimAktif) hucreler.Add(s.Uretilebilir is null ? "" : s.Uretilebilir < 0 ? "reçete yok" : N(s.Uretilebilir.Value));
            int r = g.Rows.Add(hucreler.ToArray());
            // A line is short when the depot cannot cover it and production cannot make up the rest.
            decimal eldeki = s.DepoKullanilabilir ?? 0m;
            // A null, zero or negative Uretilebilir gives no production help. Example: order 10
            // with 4 usable and 5 producible gives 9 < 10, so the line is short. With 6 producible
            // it reaches 10 and is covered. A null usable quantity counts as 0.
            bool yetersiz = eldeki < s.Miktar && (s.Uretilebilir is not > 0 || eldeki + s.Uretilebilir < s.Miktar);
            if (yetersiz) { g.Rows[r].DefaultCellStyle.ForeColor = UiTema.Tehlike; eksik++; }
        }

        var ozet = new Label
        {
            Dock = DockStyle.Bottom, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = eksik > 0 ? UiTema.Tehlike : UiTema.Basari,
            Text = eksik > 0 ? $"{eksik} ürün seçili depodan karşılanamıyor." : "Tüm ürünler seçili depodan karşılanabiliyor.",
        };
        var kapat = new PosButton { Text = "Kapat", Dock = DockStyle.Right, Width = 120, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };
        kapat.Click += (_, _) => Close();
        ozet.Controls.Add(kapat);
        // The fill grid is added before the docked label and title bar, so WinForms lays those out
        // first and the grid takes the remaining space.
        Controls.Add(g);
        Controls.Add(ozet);
        Controls.Add(UiTema.BaslikBar(this, "Sipariş Stok Kontrolü"));
    }

    /// <summary>
    /// Formats with two decimals in tr-TR, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static string N(decimal? d) => d is decimal v ? v.ToString("N2", Tr) : "?";

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
