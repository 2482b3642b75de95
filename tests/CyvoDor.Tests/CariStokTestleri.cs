using System.Reflection;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Testlerin kayıtları, programın kendi servisleriyle (kartların ve fişlerin çağırdığı gibi).</summary>
static class Kayit
{
    public static int Cari(string ad, int tip = 120, string kod = "") => CariServis.Ekle(new CariSatir
        { Kodu = kod.Length > 0 ? kod : CariServis.YeniKod(tip), Unvan = ad, Aciklama = ad, HesapTipId = tip, Aktif = true, Doviz = "TL" });

    public static int Grup(FirmaOrtami o) =>
        o.Ekle("INSERT INTO SGRUP (FIRMAID, GRUPADI, GRUPTURU, SIL) VALUES (@F, 'Gıda', 'STOK', 0)", ("@F", o.FirmaId));

    public static int Stok(FirmaOrtami o, string ad, string barkod, decimal fiyat) =>
        StokKartServis.Ekle(new YeniStok { Adi = ad, Barkod = barkod, GrupId = Grup(o), SFiyat1 = fiyat });

    /// <summary>Stok giriş fişi (Depo Fişleri → SAYIM), DepoTransferFisKartForm'un kaydettiği gibi.</summary>
    public static int Gir(FirmaOrtami o, int depoId, params (int StokId, decimal Miktar)[] satirlar) =>
        DepoTransferFisServis.Ekle(new DepoTransferBaslik { Islem = "SAYIM", GSubeId = o.SubeId, GDepoId = depoId },
            satirlar.Select(s => new DepoTransferKalem { StokId = s.StokId, Miktar = s.Miktar, BirimFiyat = 10 }).ToList());

    /// <summary>Kart formu ekranda açılır (modal değil), alanları doldurulur ve F5'in çağırdığı Kaydet çalışır.</summary>
    public static (bool Kaydedildi, string Durum) KartKaydet(BaseKartForm f, params (string Alan, string Deger)[] alanlar)
    {
        f.Show();
        Application.DoEvents();
        foreach (var (alan, deger) in alanlar)
            ((Control)f.GetType().GetField(alan, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!).Text = deger;
        bool sonuc = (bool)f.GetType().GetMethod("Kaydet", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, null)!;
        var durum = (Label)typeof(BaseKartForm).GetField("Durum", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
        return (sonuc, durum.Text);
    }
}

/// <summary>Cari ve stok kartları, depo fişi, sayım ve Excel'den cari aktarımı.</summary>
public class CariStokTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    [Fact]
    public void CariKartiEklenirDuzeltilirBosAdReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));

        using var yeni = new CariKartForm();
        Assert.True(Kayit.KartKaydet(yeni, ("_aciklama", "Ay Market"), ("_gsm", "05551112233")).Kaydedildi);
        int id = yeni.SonHesapId;
        Assert.Equal(("120.0001", "Ay Market"), (CariServis.Getir(id)!.Kodu, CariServis.Getir(id)!.Unvan));

        using (var duzelt = new CariKartForm(id))
            Assert.True(Kayit.KartKaydet(duzelt, ("_unvan", "Ay Market Ltd. Şti."), ("_vadeGun", "30")).Kaydedildi);
        var c = CariServis.Getir(id)!;
        Assert.Equal(("Ay Market Ltd. Şti.", (int?)30, "05551112233"), (c.UnvaniHam, c.VadeGun, c.Gsm));

        using var bos = new CariKartForm();
        Assert.Equal((false, "Açıklama (kısa ad) zorunlu."), Kayit.KartKaydet(bos, ("_aciklama", " "), ("_unvan", "")));
        using var sayiDegil = new CariKartForm();
        Assert.Equal((false, "Vade Gün sayı olmalı."), Kayit.KartKaydet(sayiDegil, ("_aciklama", "Yıldız"), ("_vadeGun", "otuz")));
        Assert.Single(CariServis.Listele(new GridSorgu()));
    }

    [Fact]
    public void StokKartiEklenirDuzeltilirBosAdReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        Kayit.Grup(ortam);

        using var yeni = new StokKartForm();
        Assert.True(Kayit.KartKaydet(yeni, ("_barkod", "8690001"), ("_adi", "Çay 1 kg")).Kaydedildi);
        int id = yeni.SonStokId;
        var s = StokKartServis.Getir(id)!;
        Assert.Equal(("Çay 1 kg", "8690001", "8690001"), (s.Adi, s.Barkod, s.Kodu));

        using (var duzelt = new StokKartForm(id))
            Assert.True(Kayit.KartKaydet(duzelt, ("_adi", "Çay 500 g"), ("_alisFiyat", "12,5")).Kaydedildi);
        s = StokKartServis.Getir(id)!;
        Assert.Equal(("Çay 500 g", 12.5m), (s.Adi, s.AlisFiyat));

        using var bos = new StokKartForm();
        Assert.Equal((false, "Stok adı zorunlu."), Kayit.KartKaydet(bos, ("_barkod", "8690002"), ("_adi", "  ")));
        Assert.Null(SatisServis.BarkodAra("8690002"));
    }

    [Fact]
    public void DepoFisiStokTasirBakiyeListedeGorunur()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ikinci = ortam.Ekle("INSERT INTO DEPO (FIRMAID, SUBEID, KODU, DEPOADI) VALUES (@F, @S, '02', 'Şube Depo')",
            ("@F", ortam.FirmaId), ("@S", ortam.SubeId));
        int stok = Kayit.Stok(ortam, "Un", "8690010", 40);

        Kayit.Gir(ortam, ortam.DepoId, (stok, 10));
        DepoTransferFisServis.Ekle(new DepoTransferBaslik
            { CSubeId = ortam.SubeId, CDepoId = ortam.DepoId, GSubeId = ortam.SubeId, GDepoId = ikinci },
            new[] { new DepoTransferKalem { StokId = stok, Miktar = 4 } });

        var bakiye = DepoFisServis.DepoBakiyeleri(stok);
        Assert.Equal((6m, 4m), (bakiye[ortam.DepoId], bakiye[ikinci]));
        // Stok listesi (StokListForm.Getir): depo seçiliyse yalnız o deponun giren/çıkan/kalanı.
        var liste = StokFiyatServis.Liste(new GridSorgu());
        DepoFisServis.BakiyeDoldur(liste, ortam.DepoId);
        Assert.Equal((10m, 4m, 6m), (liste.Single().Giren, liste.Single().Cikan, liste.Single().Kalan));
        Assert.Equal(10m, DepoFisServis.Bakiye(stok));
    }

    [Fact]
    public void SayimFarkiDepoFisiOlarakDevredilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int stok = Kayit.Stok(ortam, "Şeker", "8690020", 30);
        Kayit.Gir(ortam, ortam.DepoId, (stok, 10));

        var bulunan = SayimServis.StokBul("8690020")!;
        SayimServis.Ekle(bulunan, ortam.SubeId, ortam.DepoId, DateTime.Today, 5, "ADET");
        SayimServis.Ekle(bulunan, ortam.SubeId, ortam.DepoId, DateTime.Today, 2, "ADET");   // aynı stok: satıra eklenir
        var satir = SayimServis.Listele(ortam.DepoId).Single();
        Assert.Equal((7m, 10m, -3m), (satir.Sayim, satir.Kalan, satir.Fark));

        int fis = SayimServis.Devret(ortam.SubeId, ortam.DepoId, DateTime.Today);
        Assert.Equal(7m, DepoFisServis.Bakiye(stok));
        Assert.Empty(SayimServis.Listele(ortam.DepoId));
        Assert.Equal(-3m, SayimServis.ArsivSatirlari(fis).Single().Fark);
        Assert.Equal("Devredilecek sayım satırı yok.",
            Assert.Throws<InvalidOperationException>(() => SayimServis.Devret(ortam.SubeId, ortam.DepoId, DateTime.Today)).Message);
    }

    [Fact]
    public void ExcelCariAktarimiDosyayiOkurVeSatirlariDenetler()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        Kayit.Cari("Kayıtlı Cari", kod: "120.0050");

        string yol = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var excel = new ExcelEngine())
        {
            var wb = excel.Excel.Workbooks.Create(1);
            var ws = wb.Worksheets[0];
            string[][] hucre =
            {
                new[] { "Cari Kod", "Ünvan", "Telefon", "Bakiye" },
                new[] { "M1", "Ay Market", "0555 111", "1.500,50" },
                new[] { "M1", "Ay Market Kopya", "", "" },
                new[] { "120.0050", "Kayıtlı Cari", "", "" },
                new[] { "M2", "", "0555 222", "" },
            };
            for (int r = 0; r < hucre.Length; r++)
                for (int c = 0; c < 4; c++) ws.Range[r + 1, c + 1].Text = hucre[r][c];
            ws.Range[6, 2].Text = "Güneş Ltd"; ws.Range[6, 4].Number = -250;
            wb.SaveAs(yol);
            wb.Close();
        }

        var tur = typeof(AnaForm).Assembly.GetType("ElmeMex.Masaustu.Forms.ExcelCariAktarForm")!;
        using var form = (Form)Activator.CreateInstance(tur, true)!;
        void Cagir(string ad, params object[] a) => tur.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, a);
        Cagir("Oku", yol);
        Cagir("EslemeDoldur");
        Cagir("Onizle");
        var satirlar = ((System.Collections.IEnumerable)tur.GetField("_satirlar", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!)
            .Cast<object>().Select(s => (Oku<string>(s, "Unvan"), Oku<decimal>(s, "Bakiye"), Oku<string>(s, "Durum"))).ToList();
        Assert.Equal(new[]
        {
            ("Ay Market", 1500.50m, ""),
            ("Ay Market Kopya", 0m, "Mükerrer kod (dosyada tekrar)"),
            ("Kayıtlı Cari", 0m, "Mükerrer kod (firmada kayıtlı)"),
            ("", 0m, "Ünvan boş"),
            ("Güneş Ltd", -250m, ""),
        }, satirlar);
        File.Delete(yol);

        static T Oku<T>(object o, string alan) => (T)o.GetType().GetField(alan)!.GetValue(o)!;
    }
}
