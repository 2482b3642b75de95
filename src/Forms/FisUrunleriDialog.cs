/*
 * Shows a modal, read-only window listing the product lines of one sale receipt, one adisyon, or a
 * batch of open-account sales. Each static entry point gets its rows (from a service call or a
 * passed list), fills the grid in column order, writes a count-and-total summary, then shows the
 * dialog. The private constructor builds the header, grid and footer. `fisKolonlu` decides whether
 * date and receipt columns come first, so it must match how many values each `Rows.Add` passes.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>Bir fişin/faturanın ürün satırlarını gösteren salt-okunur pencere.</summary>
public sealed class FisUrunleriDialog : Form
{
    /// <summary>
    /// The Turkish culture used for all number formatting, so `N2` turns 1234.5 into "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private readonly DataGridView _grid = new();
    private readonly Label _ozet = new();

    /// <summary>
    /// Only the static methods below can create the window. They fill `_grid` and `_ozet` directly
    /// after construction.
    /// </summary>
    private FisUrunleriDialog(string baslik, Size boyut, bool fisKolonlu)
    {
        Text = "CyvoDor — " + baslik;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = boyut;
        BackColor = UiTema.Panel;
        Font = new System.Drawing.Font("Segoe UI", 10f);
        KeyPreview = true;

        var baslikPan = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Marka };
        baslikPan.Controls.Add(new Label
        {
            Text = baslik, ForeColor = System.Drawing.Color.White, AutoSize = true, AutoEllipsis = true,
            Font = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold),
            Location = new System.Drawing.Point(14, 10)
        });

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.RowTemplate.Height = 30;
        _grid.ColumnHeadersHeight = 30;
        // FillWeights add up to 100 in both layouts: 46+16+19+19 without the extra columns, and
        // 13+11+36+12+14+14 with them. The column order here fixes the order of values in every
        // `Rows.Add` call.
        if (fisKolonlu)
        {
            KolonEkle("tarih", "Tarih", 13, DataGridViewContentAlignment.MiddleCenter);
            KolonEkle("fis", "Fiş", 11, DataGridViewContentAlignment.MiddleCenter);
        }
        KolonEkle("ad", "Ürün / Hizmet", fisKolonlu ? 36 : 46, DataGridViewContentAlignment.MiddleLeft);
        KolonEkle("miktar", "Miktar", fisKolonlu ? 12 : 16, DataGridViewContentAlignment.MiddleCenter, "0.###");
        KolonEkle("fiyat", "Birim Fiyat", fisKolonlu ? 14 : 19, DataGridViewContentAlignment.MiddleRight, "N2");
        KolonEkle("tutar", "Tutar (₺)", fisKolonlu ? 14 : 19, DataGridViewContentAlignment.MiddleRight, "N2");

        var alt = new Panel
        {
            Dock = DockStyle.Bottom, Height = 56, BackColor = UiTema.Panel,
            Padding = new Padding(12, 10, 12, 10)
        };
        _ozet.Dock = DockStyle.Left;
        _ozet.Width = 420;
        _ozet.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _ozet.ForeColor = UiTema.Metin;
        _ozet.Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold);
        alt.Controls.Add(_ozet);
        var kapat = new PosButton { Text = "Kapat (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Dock = DockStyle.Right, Width = 130 };
        kapat.Click += (_, _) => Close();
        alt.Controls.Add(kapat);

        // The Fill grid is added before the docked panels. Docking runs in reverse z-order, so the
        // header and footer claim their space first and the grid gets the rest.
        Controls.Add(_grid);
        Controls.Add(alt);
        Controls.Add(baslikPan);
    }

    void KolonEkle(string ad, string bas, int w, DataGridViewContentAlignment hiz, string? fmt = null)
    {
        var k = new DataGridViewTextBoxColumn { Name = ad, HeaderText = bas, FillWeight = w,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = hiz } };
        // Only numeric columns get a format, and it is tied to `Tr`. Without the provider,
        // formatting would follow the current thread culture.
        if (fmt != null) { k.DefaultCellStyle.Format = fmt; k.DefaultCellStyle.FormatProvider = Tr; }
        _grid.Columns.Add(k);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // With `KeyPreview` on, Esc closes the window whatever control has focus, the same as the
        // Close button.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>depoFis.Id ile satışın ürün satırlarını gösterir.</summary>
    public static void Goster(IWin32Window? sahip, int depofisid)
    {
        List<ElmeMex.Masaustu.Satis.FisKalem> kalemler;
        // If the service throws, an error message is shown and no window opens.
        try { kalemler = ElmeMex.Masaustu.Satis.SatisServis.FisKalemleri(depofisid); }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Fiş satırları okunamadı:\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // An empty result gives an information message instead of an empty grid.
        if (kalemler.Count == 0)
        {
            Mesaj.Goster(sahip, $"Fiş #{depofisid} için ürün satırı bulunamadı.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // `using` disposes the form once `ShowDialog` returns.
        using var dlg = new FisUrunleriDialog($"Fiş #{depofisid} — Ürünler", new Size(560, 440), fisKolonlu: false);
        foreach (var k in kalemler)
            dlg._grid.Rows.Add(k.Adi, k.Miktar, k.BirimFiyat, k.Tutar);
        // For example, 3 lines with amounts 100, 40 and 10.5 give "3 kalem · Toplam: 150,50 ₺".
        dlg._ozet.Text = $"{kalemler.Count} kalem   ·   Toplam: {kalemler.Sum(x => x.Tutar).ToString("N2", Tr)} ₺";
        dlg.ShowDialog(sahip);
    }

    /// <summary>Adisyon numarası ile adisyonun ürün satırlarını gösterir.</summary>
    public static void GosterAdisyon(IWin32Window? sahip, int fisCounter)
    {
        List<ElmeMex.Masaustu.Satis.AdisyonSatir> kalemler;
        // Follows the same path as `Goster`, but reads adisyon rows, which carry `UrunAdi` and
        // `Adet`.
        try { kalemler = ElmeMex.Masaustu.Satis.AdisyonServis.AdisyonSatirlariGetir(fisCounter); }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Adisyon satırları okunamadı:\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (kalemler.Count == 0)
        {
            Mesaj.Goster(sahip, $"Adisyon #{fisCounter} için ürün satırı bulunamadı.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new FisUrunleriDialog($"Adisyon #{fisCounter} — Ürünler", new Size(560, 440), fisKolonlu: false);
        foreach (var k in kalemler)
            dlg._grid.Rows.Add(k.UrunAdi, k.Adet, k.BirimFiyat, k.Tutar);
        dlg._ozet.Text = $"{kalemler.Count} kalem   ·   Toplam: {kalemler.Sum(x => x.Tutar).ToString("N2", Tr)} ₺";
        dlg.ShowDialog(sahip);
    }

    /// <summary>Açık hesap satışlarındaki tüm ürünleri tek tabloda
    /// (tarih ve fiş no kolonlarıyla) gösterir.</summary>
    public static void TopluGoster(IWin32Window? sahip, string cariBaslik,
        DateTime t1, DateTime t2, List<ElmeMex.Masaustu.Satis.AcikSatisUrun> urunler)
    {
        // The list comes from the caller, so there is no try/catch or empty check here. An empty
        // list opens a window with zero rows and a total of 0,00.
        using var dlg = new FisUrunleriDialog("Açık Hesap Satışları — " + cariBaslik,
            new Size(820, 560), fisKolonlu: true);
        // The date range is added only to the title bar, not to the header label.
        dlg.Text += $"   ({t1:dd.MM.yyyy} - {t2:dd.MM.yyyy})";
        foreach (var u in urunler)
            dlg._grid.Rows.Add(u.Tarih.ToString("dd.MM.yyyy"), "#" + u.DepoFisId,
                u.Adi, u.Miktar, u.BirimFiyat, u.Tutar);
        // Receipts are counted by distinct `DepoFisId`. Lines from receipts 7, 7 and 9 give "2 fiş
        // · 3 kalem".
        var fisSayisi = urunler.Select(x => x.DepoFisId).Distinct().Count();
        dlg._ozet.Text = $"{fisSayisi} fiş   ·   {urunler.Count} kalem   ·   " +
                         $"Toplam: {urunler.Sum(x => x.Tutar).ToString("N2", Tr)} ₺";
        dlg.ShowDialog(sahip);
    }
}
