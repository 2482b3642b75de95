/*
 * Shows, for a chosen date range, a summary line and three grids (per account, per product, and
 * detailed) built from four AcikHesapFiyatServis report calls. Listele runs the calls and refills
 * every grid; it is triggered when the form loads and by the Listele button. The range starts at
 * the first of the current month and ends today.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Açık hesap fiyat güncelleme raporu: seçilen tarih aralığında güncel fiyata çekilen (ve geri
/// alınan) açık hesap kalemlerinin özeti, cari ve ürün bazında toplamları ve satır dökümü
/// (<see cref="AcikHesapFiyatServis"/>.Rapor*).
/// </summary>
public sealed class AcikHesapFiyatRaporForm : Form
{
    /// <summary>
    /// The Turkish culture formats grid numbers and the summary, e.g. N2 shows 1234.5 as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly Label _ozet = new() { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    /// <summary>
    /// Each grid gets its own tab, and their column lists are set once in the constructor.
    /// </summary>
    private readonly DataGridView _cari = new(), _urun = new(), _detay = new();

    public AcikHesapFiyatRaporForm()
    {
        Text = "CyvoDor — Açık Hesap Fiyat Raporu";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 620);
        MinimumSize = new Size(800, 420);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        var sekme = new TabControl { Dock = DockStyle.Fill };
        foreach (var (ad, g) in new[] { ("Cari Bazında", _cari), ("Ürün Bazında", _urun), ("Detay", _detay) })
        {
            UiTema.IzgaraStil(g);
            g.Dock = DockStyle.Fill;
            var tp = new TabPage(ad);
            tp.Controls.Add(g);
            sekme.TabPages.Add(tp);
        }
        // Column order must match the value order in the matching Rows.Add call in Listele.
        // Changing one without the other shifts values into the wrong columns.
        Kol(_cari, "Kodu", 15); Kol(_cari, "Cari", 45); Kol(_cari, "İşlem", 12, "N0"); Kol(_cari, "Fark (₺)", 18, "N2");
        Kol(_urun, "Ürün", 50); Kol(_urun, "İşlem", 12, "N0"); Kol(_urun, "Miktar", 15, "N2"); Kol(_urun, "Fark (₺)", 18, "N2");
        Kol(_detay, "Tarih", 14, "dd.MM.yyyy HH:mm"); Kol(_detay, "İşlem", 10); Kol(_detay, "Cari", 22); Kol(_detay, "Ürün", 22);
        Kol(_detay, "Miktar", 8, "N2"); Kol(_detay, "Eski Fiyat", 10, "N2"); Kol(_detay, "Yeni Fiyat", 10, "N2");
        Kol(_detay, "Fark", 10, "N2"); Kol(_detay, "Fiş", 7, "N0");

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 10, 12, 6), WrapContents = false };
        ust.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        ust.Controls.Add(_t1);
        ust.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(6, 6, 6, 0) });
        ust.Controls.Add(_t2);
        var getir = new PosButton { Text = "Listele", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(110, 32), Margin = new Padding(12, 0, 12, 0) };
        getir.Click += (_, _) => Listele();
        ust.Controls.Add(getir);
        _ozet.Margin = new Padding(12, 7, 0, 0);
        ust.Controls.Add(_ozet);

        // Docked controls are laid out from the last one added, so the title bar sits at the very
        // top, the filter bar below it, and the tabs fill what remains.
        Controls.Add(sekme);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Açık Hesap Fiyat Güncelleme Raporu", 44));

        // The default range is the first day of the current month through today.
        _t1.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _t2.Value = DateTime.Today;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Listing on Load means the report is filled as soon as the form opens.
        Load += (_, _) => Listele();
    }

    /// <summary>
    /// FillWeight sets relative column widths. Formats starting with "N" are right-aligned; the
    /// date format stays left-aligned.
    /// </summary>
    private static void Kol(DataGridView g, string baslik, int agirlik, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn { HeaderText = baslik, FillWeight = agirlik, ReadOnly = true };
        if (fmt != null)
        {
            c.DefaultCellStyle.Format = fmt;
            c.DefaultCellStyle.FormatProvider = Tr;
            if (fmt.StartsWith("N")) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        g.Columns.Add(c);
    }

    private void Listele()
    {
        // A reversed range only warns and returns, so the grids keep their previous contents.
        if (_t2.Value.Date < _t1.Value.Date) { Mesaj.Uyari(this, "Bitiş tarihi başlangıçtan önce olamaz."); return; }
        try
        {
            Cursor = Cursors.WaitCursor;
            // Only the date part of each picker is passed to the service.
            DateTime t1 = _t1.Value.Date, t2 = _t2.Value.Date;
            var o = AcikHesapFiyatServis.RaporOzet(t1, t2);
            _ozet.Text = $"{o.IslemSayisi} işlem · {o.CariSayisi} cari · {o.UrunSayisi} ürün · Net fark {o.NetKazanc.ToString("N2", Tr)} ₺";
            // The grids are cleared before refilling so repeated listings do not pile up rows. An
            // exception midway can leave them partly filled, with the error shown in a message.
            _cari.Rows.Clear(); _urun.Rows.Clear(); _detay.Rows.Clear();
            foreach (var r in AcikHesapFiyatServis.RaporCariBazinda(t1, t2))
                _cari.Rows.Add(r.Kodu, r.Unvan, r.IslemSayisi, r.Fark);
            foreach (var r in AcikHesapFiyatServis.RaporUrunBazinda(t1, t2))
                _urun.Rows.Add(r.UrunAdi, r.IslemSayisi, r.ToplamMiktar, r.Fark);
            foreach (var r in AcikHesapFiyatServis.RaporDetay(t1, t2))
                _detay.Rows.Add(r.Tarih, r.Islem, (r.CariKodu + " " + r.Cari).Trim(), r.UrunAdi, r.Miktar, r.EskiFiyat, r.YeniFiyat, r.Fark, r.DepoFisId);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Rapor alınamadı:\n" + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }
}
