/*
 * Lists recently closed retail receipts, filters them in memory and shows the line items of the
 * selected receipt, with actions to reprint, cancel or reopen a receipt for correction. Yukle
 * fetches up to the chosen count into _tum. Suz narrows that list into _gorunen and refills the
 * receipt grid in the same order, so a grid row index is also an index into _gorunen, which Secili
 * relies on. Every action starts from Secili, and cancel and correction reload the list
 * afterwards.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Fiş Yönetimi: kapanmış perakende satış fişleri (son N fiş, <see cref="SatisServis.SonFisler"/>),
/// seçili fişin kalemleri; fişi yeniden yazdırma, iptal etme ve düzeltme (satış ekranında açar).
/// </summary>
public sealed class FisYonetimForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Both grids are read-only; the receipt grid is rebuilt from _gorunen, and the item grid from
    /// a fresh query on each selection.
    /// </summary>
    private readonly DataGridView _fisler = new(), _kalemler = new();
    private readonly TextBox _ara = new() { Width = 220 };
    private readonly ComboBox _adet = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly Label _durum = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(12, 8, 0, 0) };
    private List<SonFis> _tum = new();
    /// <summary>
    /// When the search box is empty, this is the same list object as _tum.
    /// </summary>
    private List<SonFis> _gorunen = new();

    public FisYonetimForm()
    {
        Text = "CyvoDor — Fiş Yönetimi";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 640);
        MinimumSize = new Size(860, 480);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        Izgara(_fisler, ("Fiş No", 12, "0"), ("Tarih", 20, "dd.MM.yyyy HH:mm"), ("Kalem", 9, "N0"), ("Tutar", 15, "N2"),
            ("Nakit", 14, "N2"), ("Kart", 14, "N2"), ("Açık", 14, "N2"));
        Izgara(_kalemler, ("Ürün", 44, null), ("Miktar", 14, "N3"), ("Birim Fiyat", 14, "N2"), ("İnd. %", 10, "N2"), ("Tutar", 16, "N2"));
        // Each selection change queries the items of the newly selected receipt.
        _fisler.SelectionChanged += (_, _) => KalemleriGoster();
        // RowIndex is -1 for the header row, so double-clicking a header does not print.
        _fisler.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Yazdir(); };

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 620 };
        _fisler.Dock = DockStyle.Fill; _kalemler.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(_fisler);
        split.Panel2.Controls.Add(_kalemler);
        split.Panel1.Padding = new Padding(12, 4, 4, 8);
        split.Panel2.Padding = new Padding(4, 4, 12, 8);

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
        ust.Controls.Add(new Label { Text = "Ara:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        ust.Controls.Add(_ara);
        ust.Controls.Add(new Label { Text = "Son", AutoSize = true, Margin = new Padding(16, 7, 6, 0) });
        _adet.Items.AddRange(new object[] { 50, 200, 1000 });
        // Index 1 selects 200. The change handler is attached later, so this does not trigger a
        // load; the first load comes from Load.
        _adet.SelectedIndex = 1;
        ust.Controls.Add(_adet);
        ust.Controls.Add(new Label { Text = "fiş", AutoSize = true, Margin = new Padding(6, 7, 6, 0) });
        var yenile = new PosButton { Text = "Yenile", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(90, 32), Margin = new Padding(8, 0, 0, 0) };
        yenile.Click += (_, _) => Yukle();
        ust.Controls.Add(yenile);
        ust.Controls.Add(_durum);

        // A right-to-left flow puts the first button added at the right edge, so Kapat ends up
        // rightmost and the cancel button leftmost.
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 8, 12, 8), FlowDirection = FlowDirection.RightToLeft };
        PosButton B(string t, Color a, Color? b, Action tik)
        {
            var x = new PosButton { Text = t, Renk = a, RenkAlt = b, Size = new Size(150, 38), Margin = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            x.Click += (_, _) => tik();
            return x;
        }
        var kapat = B("Kapat (Esc)", UiTema.GriButon, null, Close); kapat.UstMetin = UiTema.Metin;
        alt.Controls.Add(kapat);
        alt.Controls.Add(B("🖨 Yazdır", Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217), Yazdir));
        alt.Controls.Add(B("✎ Düzelt", UiTema.Uyari, null, Duzelt));
        alt.Controls.Add(B("✖ Fişi İptal Et", UiTema.Tehlike, UiTema.TehlikeKoyu, Iptal));

        // Docked controls added later are laid out first. The title bar therefore takes the top
        // edge above the search strip, the button strip takes the bottom, and the split fills the
        // rest.
        Controls.Add(split);
        Controls.Add(alt);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Fiş Yönetimi", 44));

        _ara.TextChanged += (_, _) => Suz();
        _adet.SelectedIndexChanged += (_, _) => Yukle();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); else if (e.KeyCode == Keys.F5) Yukle(); };
        Load += (_, _) => Yukle();
    }

    private static void Izgara(DataGridView g, params (string Baslik, int Agirlik, string? Fmt)[] kolonlar)
    {
        UiTema.IzgaraStil(g);
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        foreach (var (b, a, f) in kolonlar)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = a, ReadOnly = true };
            if (f != null)
            {
                c.DefaultCellStyle.Format = f; c.DefaultCellStyle.FormatProvider = Tr;
                // Number formats and the plain "0" format are right-aligned, while text and date
                // columns keep the default alignment.
                if (f.StartsWith("N") || f == "0") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            g.Columns.Add(c);
        }
    }

    private SonFis? Secili()
    {
        // The current row index maps directly to _gorunen; having no current row, or an index past
        // the end of the list, yields null.
        int i = _fisler.CurrentRow?.Index ?? -1;
        return i >= 0 && i < _gorunen.Count ? _gorunen[i] : null;
    }

    private void Yukle()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            // The combo holds boxed ints, and 200 is used when nothing is selected.
            _tum = SatisServis.SonFisler((int)(_adet.SelectedItem ?? 200));
            Suz();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Fiş listesi alınamadı:\n" + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Arama fiş no, tarih (gg.aa.yyyy) ve tutar metninde yapılır.</summary>
    private void Suz()
    {
        string a = _ara.Text.Trim();
        // Matching is a plain substring test on the receipt id, on the date as dd.MM.yyyy, and on
        // the amount in two Turkish forms. For example, 1250.5 becomes "1.250,50" and "1250,5", so
        // typing either 1.250 or 1250 finds it.
        _gorunen = a.Length == 0 ? _tum : _tum.Where(f =>
            f.DepoFisId.ToString().Contains(a)
            || f.Tarih.ToString("dd.MM.yyyy").Contains(a)
            || f.Tutar.ToString("N2", Tr).Contains(a) || f.Tutar.ToString("0.##", Tr).Contains(a)).ToList();
        _fisler.Rows.Clear();
        foreach (var f in _gorunen)
            _fisler.Rows.Add(f.DepoFisId, FisYazdirici.TarihBirlestir(f.Tarih, f.Saat), f.KalemAdedi, f.Tutar, f.Nakit, f.Karti, f.Acik);
        // The count and total cover only the visible, filtered receipts.
        _durum.Text = $"{_gorunen.Count} fiş  ·  toplam {_gorunen.Sum(f => f.Tutar).ToString("N2", Tr)} ₺";
        // This call keeps the item grid in step with the rebuilt list, or clears it when nothing
        // is selected.
        KalemleriGoster();
    }

    private void KalemleriGoster()
    {
        _kalemler.Rows.Clear();
        if (Secili() is not { } f) return;
        // A failure loading items is written to the status label instead of a message box, and the
        // item grid stays empty.
        try
        {
            foreach (var k in SatisServis.FisKalemleri(f.DepoFisId))
                _kalemler.Rows.Add(k.Adi, k.Miktar, k.BirimFiyat, k.IndOran, k.Tutar);
        }
        catch (Exception ex) { _durum.Text = "Kalemler alınamadı: " + ex.Message; }
    }

    private void Yazdir()
    {
        if (Secili() is not { } f) { Mesaj.Uyari(this, "Fiş seçin."); return; }
        try
        {
            var kalemler = SatisServis.FisKalemleri(f.DepoFisId);
            // Payments are looked up with the receipt's cash, card and open-account totals passed
            // along.
            var odeme = SatisServis.FisOdemeleri(f.DepoFisId, f.Nakit, f.Karti, f.Acik);
            var k = Oturum.Kullanici;
            (string Ad, decimal Bakiye)? cariFis = null;
            // Customer name and balance are printed only for receipts with an open-account share
            // and a customer id. If fetching them throws, the receipt prints without them.
            if (f.Acik > 0 && f.CariId > 0)
            {
                try { cariFis = CariServis.AdVeBakiye(f.CariId); }
                catch { /* cari bilgisi alınamazsa fiş onsuz yazdırılır */ }
            }
            // Item lines leave out the discount rate, and the VAT breakdown is computed from each
            // item's amount and VAT rate.
            var fis = new FisYazdirici(f.DepoFisId, FisYazdirici.TarihBirlestir(f.Tarih, f.Saat),
                k.AdSoyad, k.FirmaKodu,
                kalemler.Select(x => (x.Adi, x.Miktar, x.BirimFiyat, x.Tutar)).ToList(),
                f.Tutar, odeme, FisYazdirici.DovizKurlari(), cariFis,
                FisYazdirici.KdvDagilimHesapla(kalemler.Select(x => (x.Tutar, x.KdvOran))));
            var yaziciAdi = Ayarlar.Al("FisYazici") ?? "";
            // A setting value of "1" prints straight to the configured printer, and any other
            // value opens a preview. An unset printer name is passed as an empty string.
            if (Ayarlar.Al("FisDogrudanYazdir") == "1") fis.Yazdir(yaziciAdi, this);
            else fis.Onizle(this, yaziciAdi);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Yazdırılamadı:\n" + ex.Message); }
    }

    private void Iptal()
    {
        if (Secili() is not { } f) { Mesaj.Uyari(this, "Fiş seçin."); return; }
        // Cancelling needs either full rights or the specific cancel permission.
        if (!Oturum.Yetki.TamYetki && !Oturum.Yetki.SatisIptal) { Mesaj.Uyari(this, "Fiş iptal yetkiniz yok."); return; }
        if (!Mesaj.Onay(this, $"#{f.DepoFisId} fişi ({f.Tutar.ToString("N2", Tr)} ₺) iptal edilsin mi?", "Fiş Yönetimi")) return;
        try
        {
            // A false result shows a warning and leaves the list as it is; only a successful
            // cancel reloads it.
            if (!SatisServis.FisIptal(f.DepoFisId)) { Mesaj.Uyari(this, $"#{f.DepoFisId} fişi iptal edilemedi."); return; }
            Yukle();
        }
        catch (Exception ex) { Mesaj.Hata(this, "İptal edilemedi:\n" + ex.Message); }
    }

    private void Duzelt()
    {
        if (Secili() is not { } f) { Mesaj.Uyari(this, "Fiş seçin."); return; }
        if (!Oturum.Yetki.TamYetki && !Oturum.Yetki.SatisDuzelt) { Mesaj.Uyari(this, "Fiş düzeltme yetkiniz yok."); return; }
        if (!Mesaj.Onay(this, $"#{f.DepoFisId} fişi satış ekranında düzeltmeye açılsın mı?\n(Kaydedince bu fiş iptal edilir.)", "Fiş Yönetimi")) return;
        // The sale screen opens modally on this receipt, and the list reloads after it closes,
        // whatever happened there.
        using (var s = new SatisForm(f.DepoFisId)) s.ShowDialog(this);
        Yukle();
    }
}
