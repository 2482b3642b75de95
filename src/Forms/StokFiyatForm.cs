/*
 * Offers a read-only price lookup. Ara queries active stock for the search text and fills a
 * seven-column grid with name, barcode, unit, three sale prices and sales VAT. The wiring between
 * search box, timer, grid and Ara is handed to OdemeForm.CariSecDialog.AramaBagla, together with
 * any starting text. A status label at the bottom shows the result count, the empty-query prompt
 * or a search error.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Fiyat gör (satış ekranı F12): ad / barkod / kod ile stok arar, satış fiyatlarını ve KDV'yi
/// gösterir. Yalnız okunur.
/// </summary>
public sealed class StokFiyatForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly TextBox _ara = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14f), BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new() { Dock = DockStyle.Bottom, Height = 28, ForeColor = UiTema.MetinSoluk, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    /// <summary>
    /// Passed to AramaBagla along with the box and the grid; the 350 ms interval is the only
    /// setting made here.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bekle = new() { Interval = 350 };

    public StokFiyatForm(string? ara)
    {
        Text = "CyvoDor — Fiyat Gör";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(860, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        var ust = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 4) };
        ust.Controls.Add(_ara);
        OdemeForm.CariSecDialog.AramaBagla(this, _ara, _bekle, _grid, ara, Ara);

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        foreach (var (b, w, sag) in new[] { ("Stok Adı", 34, false), ("Barkod", 18, false), ("Birim", 8, false), ("Fiyat 1", 12, true),
                     ("Fiyat 2", 12, true), ("Fiyat 3", 12, true), ("KDV %", 7, true) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = sag ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft }
            });

        Controls.Add(_grid);
        Controls.Add(_durum);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Fiyat Gör"));
    }

    /// <summary>
    /// A zero price shows blank. A non-TL currency follows the amount, e.g. 12.5 in USD gives
    /// "12,50 USD", while a TL price shows the number alone.
    /// </summary>
    private static string Fiyat(decimal f, string doviz) =>
        f == 0 ? "" : f.ToString("N2", Tr) + (DovizIso.TlMi(doviz) ? "" : " " + doviz.Trim());

    private void Ara()
    {
        string q = _ara.Text.Trim();
        // Rows are cleared before the empty check, so emptying the box also empties the grid.
        _grid.Rows.Clear();
        if (q.Length == 0) { _durum.Text = "Ad, barkod veya kod yazın…"; return; }
        try
        {
            // Requests active records only, with 200 as the last argument.
            List<StokListeSatir> liste = StokFiyatServis.Liste(q, KayitDurum.Aktif, 200);
            foreach (StokListeSatir s in liste)
                _grid.Rows.Add(s.Ad, s.Barkod, s.Birim, Fiyat(s.SFiyat1, s.SDoviz1), Fiyat(s.SFiyat2, s.SDoviz2),
                    Fiyat(s.SFiyat3, s.SDoviz3), s.SatisKdv.ToString("0.#", Tr));
            _durum.Text = liste.Count == 0 ? "Ürün bulunamadı: " + q : $"{liste.Count} ürün";
        }
        catch (Exception ex) { _durum.Text = "Arama hatası: " + ex.Message; }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData is Keys.Escape or Keys.F12) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
