using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Cari ekstresi, satış faturası ve muhasebe fişi: hareketler bakiyeye programın kendi sorgularıyla yansır.</summary>
public class MuhasebeTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    [Fact]
    public void CariEkstresiHareketleriVeDevriGosterir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int cari = Kayit.Cari("Ay Market"), kasa = Kayit.Cari("Merkez Kasa", 100);

        // CariIslemForm'un yazdığı gibi: dünkü borç dekontu, bugün kasaya tahsilat.
        FisServis.FisEkle(cari, 0, 5, "Borç Dekontu", DateTime.Today.AddDays(-1), "B1", "Açılış", "TL", 1, 1000, 1000);
        FisServis.FisEkle(cari, kasa, 1, "Kasaya Tahsilat", DateTime.Today, "T1", "Tahsilat", "TL", 1, 400, 400);

        var ekstre = CariServis.Ekstre(cari, DateTime.Today, DateTime.Today).Rows.Cast<DataRow>()
            .Select(r => (r.Str("BELGENO"), r.Ondalik("BORC"), r.Ondalik("ALACAK"), r.Ondalik("BAKIYE"), r.Str("KARSIHESAP"))).ToList();
        Assert.Equal(new[] { ("DEVIR", 1000m, 0m, 1000m, ""), ("T1", 0m, 400m, 600m, "Merkez Kasa") }, ekstre);
        Assert.Equal(("Ay Market", 600m), CariServis.AdVeBakiye(cari));
        Assert.Equal(400m, CariServis.AdVeBakiye(kasa).Bakiye);
        Assert.Null(CariServis.BakiyeTarihli(kasa, DateTime.Today));   // kasa/banka tarihli bakiye vermez
    }

    [Fact]
    public void SatisFaturasiStokVeCariBakiyesineIsler()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int cari = Kayit.Cari("Ay Market");
        int cay = Kayit.Stok(ortam, "Çay", "8690030", 100), seker = Kayit.Stok(ortam, "Şeker", "8690031", 50);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (seker, 10));

        // FaturaKartForm.Kaydet'in kurduğu başlık ve satırlar.
        var kalemler = new List<FaturaKalem>
        {
            new() { StokId = cay, Barkod = "8690030", Kodu = "8690030", Adi = "Çay", Adet = 3, BFiyat = 100, KdvOran = 20 },
            new() { StokId = seker, Barkod = "8690031", Kodu = "8690031", Adi = "Şeker", Adet = 2, BFiyat = 50, KdvOran = 20 },
        };
        decimal kdv = kalemler.Sum(k => k.KdvTutar);
        var bas = new FaturaBaslik
        {
            Tur = FaturaServis.SatisTuru(52) ? -1 : 1, FisTurId = 52, FisTurAdi = "Satış Faturası", HesapId = cari,
            Unvani = "Ay Market", FatNo = "F0001", SubeId = ortam.SubeId, DepoId = ortam.DepoId,
            Kdv = kdv, GToplam = kalemler.Sum(k => k.Net) + kdv,
        };
        int fatId = FaturaServis.Ekle(bas, kalemler);

        Assert.Equal((-1, 480m), (FaturaServis.Getir(fatId)!.Tur, FaturaServis.Getir(fatId)!.GToplam));
        Assert.Equal(2, FaturaServis.Satirlar(fatId).Count);
        Assert.Equal((7m, 8m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(seker)));
        Assert.Equal(480m, CariServis.AdVeBakiye(cari).Bakiye);

        FaturaServis.Sil(fatId, "F0001");   // silinen fatura bakiyelerden düşer
        Assert.Equal((10m, 0m), (DepoFisServis.Bakiye(cay), CariServis.AdVeBakiye(cari).Bakiye));
    }

    [Fact]
    public void MuhasebeFisiDengeliKaydedilirDengesizVeAnaHesapReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int cari = Kayit.Cari("Ay Market"), banka = Kayit.Cari("Ziraat", 102);
        int ana = Kayit.Cari("Satışlar", 600, "600");
        Kayit.Cari("Yurt İçi Satışlar", 600, "600.01");   // 600 artık ana hesap

        // MuhasebeFisKartForm.Kaydet'in gönderdiği Mahsup fişi (serbest tür: borç = alacak şart).
        MuhasebeFisBaslik Fis(params (int Hesap, decimal Borc, decimal Alacak)[] s)
        {
            var b = new MuhasebeFisBaslik { FisTurId = 41 };
            b.Satirlar.AddRange(s.Select(x => new MuhasebeFisSatir { HesapId = x.Hesap, Borc = x.Borc, Alacak = x.Alacak }));
            return b;
        }
        int fisId = MuhasebeFisServis.Kaydet(Fis((cari, 250, 0), (banka, 0, 250)));
        Assert.Equal(2, MuhasebeFisServis.Getir(fisId)!.Satirlar.Count);
        Assert.Equal((250m, -250m), (CariServis.AdVeBakiye(cari).Bakiye, CariServis.AdVeBakiye(banka).Bakiye));

        Assert.StartsWith("Borç (250", Assert.ThrowsAny<Exception>(() => MuhasebeFisServis.Kaydet(Fis((cari, 250, 0), (banka, 0, 200)))).Message);
        Assert.StartsWith("Ana hesaba muhasebe fişi işlenemez",
            Assert.Throws<InvalidOperationException>(() => MuhasebeFisServis.Kaydet(Fis((ana, 100, 0), (banka, 0, 100)))).Message);
        Assert.Equal("Fiş Hesabı seçin.",
            Assert.ThrowsAny<Exception>(() => MuhasebeFisServis.Kaydet(new MuhasebeFisBaslik { FisTurId = 1, Satirlar = { new() { HesapId = cari, Alacak = 5 } } })).Message);
        Assert.Equal(1, Convert.ToInt32(SpHelper.Skaler(ortam.Dize, "SELECT COUNT(*) FROM MUH_FIS")));
    }
}
