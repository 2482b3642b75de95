/*
 * Shows the end-of-day report for a chosen date and lets the user close the working day or step it
 * back. On load, the stored program date is shown and preselected in the date picker before the
 * report runs. After that, the report runs again only from the Rapor button. GunuKapat and
 * GunuGeriAl ask for confirmation, call the service, log the resulting date and refresh only the
 * date label.
 */
using System.Globalization;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Gün Sonu: çalışma (program) tarihinin gün sonu raporu (<see cref="GunSonuServis.Rapor"/>) ve
/// günü kapatma / geri alma. Günü kapatmak program tarihini bir gün ileri alır.
/// </summary>
public sealed class GunSonuForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// _ptarih shows the stored program date, which is separate from the report date picked in
    /// _tarih.
    /// </summary>
    private readonly Label _ptarih = new() { AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly Label _ozet = new() { Dock = DockStyle.Top, Height = 56, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), Padding = new Padding(14, 6, 14, 0) };
    /// <summary>
    /// There is one grid per tab: open accounts, stock groups, till sections and products.
    /// </summary>
    private readonly DataGridView _acik = new(), _grup = new(), _kisim = new(), _urun = new();

    public GunSonuForm()
    {
        Text = "CyvoDor — Gün Sonu";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1040, 660);
        MinimumSize = new Size(820, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        var sekme = new TabControl { Dock = DockStyle.Fill };
        Sekme(sekme, "Açık Hesaplar", _acik, ("Cari", 60, null), ("Fiş", 15, "N0"), ("Tutar", 25, "N2"));
        Sekme(sekme, "Stok Grupları", _grup, ("Grup", 60, null), ("Miktar", 20, "N2"), ("Tutar", 20, "N2"));
        Sekme(sekme, "ÖKC Kısımları", _kisim, ("Kısım", 40, null), ("Miktar", 30, "N2"), ("Tutar", 30, "N2"));
        Sekme(sekme, "Ürünler", _urun, ("Ürün", 60, null), ("Miktar", 20, "N2"), ("Tutar", 20, "N2"));

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 10, 12, 4), WrapContents = false };
        _ptarih.Margin = new Padding(0, 5, 24, 0);
        ust.Controls.Add(_ptarih);
        ust.Controls.Add(new Label { Text = "Rapor tarihi:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        ust.Controls.Add(_tarih);
        var rapor = new PosButton { Text = "Rapor", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(90, 32), Margin = new Padding(8, 0, 24, 0) };
        rapor.Click += (_, _) => RaporGoster();
        ust.Controls.Add(rapor);
        var kapat = new PosButton { Text = "🌙 Günü Kapat", Renk = Color.FromArgb(217, 119, 6), RenkAlt = Color.FromArgb(180, 83, 9), Size = new Size(150, 32), Margin = new Padding(0, 0, 8, 0) };
        kapat.Click += (_, _) => GunuKapat();
        ust.Controls.Add(kapat);
        var geri = new PosButton { Text = "Günü Geri Al", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(130, 32) };
        geri.Click += (_, _) => GunuGeriAl();
        ust.Controls.Add(geri);

        Controls.Add(sekme);
        Controls.Add(_ozet);
        Controls.Add(ust);
        // Added last, the title bar docks at the very top, above the button strip and the summary.
        Controls.Add(UiTema.BaslikBar(this, "Gün Sonu", 44));

        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // With no stored program date, the picker falls back to today's date.
        Load += (_, _) => { TarihGoster(); _tarih.Value = GunSonuServis.PtarihOku() ?? DateTime.Today; RaporGoster(); };
    }

    private static void Sekme(TabControl t, string ad, DataGridView g, params (string Baslik, int Agirlik, string? Fmt)[] kolonlar)
    {
        UiTema.IzgaraStil(g);
        g.Dock = DockStyle.Fill;
        foreach (var (b, a, f) in kolonlar)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = a, ReadOnly = true };
            // Every formatted column here is right-aligned, and text columns keep the default
            // alignment.
            if (f != null) { c.DefaultCellStyle.Format = f; c.DefaultCellStyle.FormatProvider = Tr; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            g.Columns.Add(c);
        }
        var p = new TabPage(ad);
        p.Controls.Add(g);
        t.TabPages.Add(p);
    }

    private void TarihGoster()
    {
        DateTime? p = GunSonuServis.PtarihOku();
        // The parameter defaults to false when unset. When it is off the label says so, but the
        // stored date is still shown.
        bool kullan = ParamServis.Bool("Program Tarihini Kullan", false);
        _ptarih.Text = "Program tarihi: " + (p?.ToString("dd.MM.yyyy") ?? "(yok — sistem tarihi)") + (kullan ? "" : "   [parametre kapalı]");
        // The date turns red when it lies before today.
        _ptarih.ForeColor = p != null && p.Value.Date < DateTime.Today ? UiTema.Tehlike : UiTema.Metin;
    }

    private void RaporGoster()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            // If the report call throws, the grids and summary keep whatever the previous report
            // showed, because clearing happens only after this call.
            var r = GunSonuServis.Rapor(_tarih.Value);
            var o = r.Ozet;
            _ozet.Text = $"{r.Tarih:dd.MM.yyyy}  ·  {o.FisAdedi} fiş  ·  Ciro {o.Ciro.ToString("N2", Tr)} ₺\n"
                + $"Nakit {o.Nakit.ToString("N2", Tr)} ₺  ·  Kart {o.Kart.ToString("N2", Tr)} ₺  ·  Açık hesap {o.Acik.ToString("N2", Tr)} ₺";
            _acik.Rows.Clear(); _grup.Rows.Clear(); _kisim.Rows.Clear(); _urun.Rows.Clear();
            foreach (var a in r.AcikHesaplar) _acik.Rows.Add(a.CariAdi, a.FisAdedi, a.Tutar);
            foreach (var g in r.Gruplar) _grup.Rows.Add(g.GrupAdi, g.Miktar, g.Tutar);
            // Section 0 is shown as unsectioned, and other sections are shown by their number.
            foreach (var k in r.OkcKisimlar) _kisim.Rows.Add(k.Kisim == 0 ? "(Kısımsız)" : k.Kisim.ToString(), k.Miktar, k.Tutar);
            foreach (var u in r.Urunler) _urun.Rows.Add(u.Adi, u.Miktar, u.Tutar);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Gün sonu raporu alınamadı:\n" + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private void GunuKapat()
    {
        // Without a stored date, today is used, and only for the confirmation text.
        DateTime mevcut = GunSonuServis.PtarihOku() ?? DateTime.Today;
        if (!Mesaj.Onay(this, $"{mevcut:dd.MM.yyyy} günü kapatılsın mı?\nProgram tarihi {mevcut.AddDays(1):dd.MM.yyyy} olacak.", "Gün Sonu")) return;
        try
        {
            // The date shown and logged is the one the service returns, not the next day computed
            // for the prompt.
            DateTime yeni = GunSonuServis.GunuKapat();
            LogServis.Ekle("PTARIH", 0, $"Gün Sonu — gün kapatıldı, program tarihi {yeni:dd.MM.yyyy}");
            // Only the date label is refreshed; the picker and the report are left as they were.
            TarihGoster();
            Mesaj.Bilgi(this, $"Gün kapatıldı. Program tarihi: {yeni:dd.MM.yyyy}", "Gün Sonu");
        }
        catch (Exception ex) { Mesaj.Hata(this, "Gün kapatılamadı:\n" + ex.Message); }
    }

    private void GunuGeriAl()
    {
        // Stepping back requires a stored program date; without one there is nothing to undo.
        if (GunSonuServis.PtarihOku() is not { } mevcut) { Mesaj.Uyari(this, "Kayıtlı program tarihi yok — geri alınacak gün yok."); return; }
        if (!Mesaj.Onay(this, $"Program tarihi {mevcut:dd.MM.yyyy} → {mevcut.AddDays(-1):dd.MM.yyyy} geri alınsın mı?", "Gün Sonu")) return;
        try
        {
            DateTime? onceki = GunSonuServis.GunuGeriAl();
            LogServis.Ekle("PTARIH", 0, $"Gün Sonu — gün geri alındı, program tarihi {onceki:dd.MM.yyyy}");
            TarihGoster();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Gün geri alınamadı:\n" + ex.Message); }
    }
}
