using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran gün sonu: iş gününün ciro / ödeme dağılımı, salon, garson, grup ve ürün kırılımı ile açık masalar;
/// fişe yazdırma (RestoranGunSonuYazdirici). "Restoran Program Tarihini Kullan" açıkken Günü Kapat (program
/// tarihi +1) ve Günü Geri Al (-1) buradan yapılır.
/// </summary>
public sealed class RestoranGunSonuRaporForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private DateTime _gun;
    private RestoranGunSonuRaporu? _rapor;
    private readonly Label _tarihLbl = new() { AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = UiTema.Metin, Margin = new Padding(8, 10, 8, 0) };
    private readonly Label _ozet = new() { Dock = DockStyle.Top, Height = 96, Padding = new Padding(16, 10, 16, 6), ForeColor = Color.White, BackColor = UiTema.MarkaKoyu, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
    private readonly DataGridView _salon = new(), _garson = new(), _grup = new(), _urun = new(), _acik = new();
    private PosButton? _kapatBtn, _geriAlBtn;

    public RestoranGunSonuRaporForm(DateTime gun)
    {
        _gun = gun.Date;
        Text = "CyvoDor — Restoran Gün Sonu";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 640);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 6), WrapContents = false };
        PosButton Btn(string t, Color r, Color? a, int w, Action tik)
        {
            var b = new PosButton { Text = t, Size = new Size(w, 40), Margin = new Padding(3), Yaricap = 8, Renk = r, RenkAlt = a, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            if (a is null) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            bar.Controls.Add(b);
            return b;
        }
        Btn("◀", UiTema.GriButon, null, 44, () => { _gun = _gun.AddDays(-1); Yukle(); });
        bar.Controls.Add(_tarihLbl);
        Btn("▶", UiTema.GriButon, null, 44, () => { _gun = _gun.AddDays(1); Yukle(); });
        Btn("Yenile", UiTema.GriButon, null, 90, Yukle);
        Btn("Önizle", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144), 100, () => Yazici()?.Onizle(this, Ayarlar.Al("FisYazici")));
        Btn("Yazdır", Color.FromArgb(51, 65, 85), Color.FromArgb(30, 41, 59), 100, () => Yazici()?.Yazdir(Ayarlar.Al("FisYazici"), this));
        if (ParamServis.Bool("Restoran Program Tarihini Kullan", false))
        {
            var g = RestoranOturum.AktifGarson;
            _kapatBtn = Btn("Günü Kapat", UiTema.Tehlike, UiTema.TehlikeKoyu, 120, GunuKapat);
            _kapatBtn.Enabled = Oturum.Yetki.TamYetki || g?.GunKapatma == true;
            _geriAlBtn = Btn("Günü Geri Al", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14), 130, GunuGeriAl);
            _geriAlBtn.Enabled = Oturum.Yetki.TamYetki || g?.GunGeriAlma == true;
        }

        var govde = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(8) };
        for (int i = 0; i < 3; i++) govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
        govde.Controls.Add(Kutu("Salon Bazında", _salon, ("Salon", 60), ("Tutar", 40)), 0, 0);
        govde.Controls.Add(Kutu("Garson Bazında", _garson, ("Garson", 60), ("Tutar", 40)), 1, 0);
        govde.Controls.Add(Kutu("Açık Masalar", _acik, ("Masa", 45), ("Açılış", 25), ("Kalan", 30)), 2, 0);
        govde.Controls.Add(Kutu("Grup Bazında", _grup, ("Grup", 50), ("Miktar", 20), ("Tutar", 30)), 0, 1);
        var urunKutu = Kutu("Ürün Bazında", _urun, ("Ürün", 50), ("Miktar", 20), ("Tutar", 30));
        govde.Controls.Add(urunKutu, 1, 1);
        govde.SetColumnSpan(urunKutu, 2);

        Controls.Add(govde);
        Controls.Add(_ozet);
        Controls.Add(bar);
        Controls.Add(UiTema.BaslikBar(this, "Restoran Gün Sonu"));
        Load += (_, _) => Yukle();
    }

    private static Control Kutu(string baslik, DataGridView g, params (string Ad, float Agirlik)[] kolonlar)
    {
        UiTema.IzgaraStil(g);
        g.Dock = DockStyle.Fill;
        for (int i = 0; i < kolonlar.Length; i++)
        {
            int c = g.Columns.Add("k" + i, kolonlar[i].Ad);
            g.Columns[c].FillWeight = kolonlar[i].Agirlik;
            if (i > 0) g.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        p.Controls.Add(g);
        p.Controls.Add(new Label { Text = baslik, Dock = DockStyle.Top, Height = 26, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        return p;
    }

    private void Yukle()
    {
        _tarihLbl.Text = _gun.ToString("dd.MM.yyyy dddd", Tr);
        try { _rapor = RestoranGunSonuServis.Rapor(_gun); }
        catch (Exception ex) { Mesaj.Hata(this, "Gün sonu raporu alınamadı:\n" + ex.Message, "CyvoDor"); return; }
        var o = _rapor.Ozet;
        _ozet.Text = $"Adisyon: {o.AdisyonAdedi}      TOPLAM CİRO: {o.Ciro.ToString("N2", Tr)} ₺\n" +
                     $"Nakit: {o.Nakit.ToString("N2", Tr)}    Kredi Kartı: {o.Kart.ToString("N2", Tr)}    Açık Hesap: {o.Acik.ToString("N2", Tr)}    Açık Masa: {o.AcikMasa.ToString("N2", Tr)}";
        Doldur(_salon, _rapor.Salonlar.Select(s => new object[] { s.SalonAdi, s.Tutar.ToString("N2", Tr) }));
        Doldur(_garson, _rapor.Garsonlar.Select(s => new object[] { s.GarsonAdi, s.Tutar.ToString("N2", Tr) }));
        Doldur(_grup, _rapor.Gruplar.Select(s => new object[] { s.GrupAdi, s.Miktar.ToString("0.##", Tr), s.Tutar.ToString("N2", Tr) }));
        Doldur(_urun, _rapor.Urunler.Select(s => new object[] { s.Adi, s.Miktar.ToString("0.##", Tr), s.Tutar.ToString("N2", Tr) }));
        Doldur(_acik, _rapor.AcikAdisyonlar.Select(a => new object[] { (a.DepAdi.Length > 0 ? a.DepAdi + " · " : "") + a.MasaNo, a.AcilisSaati.ToString("HH:mm", Tr), a.Toplam.ToString("N2", Tr) }));
    }

    private static void Doldur(DataGridView g, IEnumerable<object[]> satirlar)
    {
        g.Rows.Clear();
        foreach (var s in satirlar) g.Rows.Add(s);
    }

    private RestoranGunSonuYazdirici? Yazici()
    {
        if (_rapor is null) return null;
        return new RestoranGunSonuYazdirici(Oturum.Kullanici?.FirmaKodu ?? "", _rapor);
    }

    private void GunuKapat()
    {
        var ptarih = RestoranGunSonuServis.PtarihOku() ?? DateTime.Today;
        int acik = _rapor?.AcikAdisyonlar.Count ?? 0;
        string uyari = acik > 0 ? $"\n\nDİKKAT: {acik} açık masa var — bu masalar yeni iş gününe devreder." : "";
        if (!Mesaj.Onay(this, $"{ptarih:dd.MM.yyyy} iş günü kapatılsın mı? Program tarihi {ptarih.AddDays(1):dd.MM.yyyy} olacak." + uyari, "Gün Sonu")) return;
        DateTime yeni;
        try { yeni = RestoranGunSonuServis.GunuKapat(); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); return; }
        Mesaj.Bilgi(this, $"Gün kapatıldı. Yeni iş günü: {yeni:dd.MM.yyyy}", "Gün Sonu");
        _gun = yeni;
        Yukle();
    }

    private void GunuGeriAl()
    {
        var ptarih = RestoranGunSonuServis.PtarihOku();
        if (ptarih is null) { Mesaj.Uyari(this, "Geri alınacak program tarihi kaydı yok.", "Gün Sonu"); return; }
        if (!Mesaj.Onay(this, $"Program tarihi {ptarih.Value:dd.MM.yyyy} → {ptarih.Value.AddDays(-1):dd.MM.yyyy} olarak geri alınsın mı?", "Gün Sonu")) return;
        DateTime? yeni;
        try { yeni = RestoranGunSonuServis.GunuGeriAl(); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); return; }
        if (yeni is DateTime y) { _gun = y; Mesaj.Bilgi(this, $"Program tarihi: {y:dd.MM.yyyy}", "Gün Sonu"); }
        Yukle();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
