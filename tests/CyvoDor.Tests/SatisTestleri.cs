using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Perakende satış: SatisForm'un fişi kaydettiği servis yolu (SatisServis).</summary>
public class SatisTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    /// <summary>SatisForm.SepeteEkle'nin sepete koyduğu satır: barkodla okutulanda KDV 0, aramadan seçilende kartın KDV'si.</summary>
    static SepetSatir Satir(StokBilgi s, decimal miktar, bool aramadan)
    {
        var satir = new SepetSatir { StokId = s.StokId, Adi = s.Adi, Barkod = s.Barkod, Birim = s.Birim, Miktar = miktar,
            Kdv = aramadan ? s.SatisKdv : 0, SFiyat1 = s.SFiyat1, SFiyat2 = s.SFiyat2, SFiyat3 = s.SFiyat3 };
        satir.KademeUygula(1);
        return satir;
    }

    [Fact]
    public void NakitSatisFisVeStokHareketiYazar()
    {
        var ortam = new FirmaOrtami(277);
        ortam.OturumAc(ortam.KullaniciEkle("KASA1", "1", true));
        int cay = Kayit.Stok(ortam, "Çay", "8690040", 120), su = Kayit.Stok(ortam, "Su", "8690041", 10);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (su, 24));

        var sepet = new List<SepetSatir>
        {
            Satir(SatisServis.BarkodAra("8690040")!, 2, aramadan: false),
            Satir(SatisServis.StokAra("Su").Single(), 6, aramadan: true),
        };
        decimal net = sepet.Sum(s => s.Net);
        int fisId = SatisServis.SatisKaydet(sepet, net, sepet.Sum(s => s.Brut), 1, net, 0, 0, 0, 0, 0, 1);
        SatisServis.OdemeKaydet(fisId, new[] { new SatisOdemeRow(1, "Nakit", net, 1m, "TL", 0, "Tahsilat") });

        var fis = SatisServis.SonFisler(5).Single();
        Assert.Equal((fisId, 300m, 300m, 2), (fis.DepoFisId, fis.Tutar, fis.Nakit, fis.KalemAdedi));
        Assert.Equal(new[] { ("Nakit", 300m, "TL") }, SatisServis.FisOdemeleri(fisId, 0, 0, 0));
        Assert.Equal(new[] { 0m, 20m }, SatisServis.FisKalemleri(fisId).Select(k => k.KdvOran));
        Assert.Equal((8m, 18m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(su)));
    }

    [Fact]
    public void BosSepetVeCarisizAcikSatisReddedilir()
    {
        var ortam = new FirmaOrtami(277);
        ortam.OturumAc(ortam.KullaniciEkle("KASA1", "1", true));
        int su = Kayit.Stok(ortam, "Su", "8690041", 10);

        Assert.StartsWith("Sepet boş", Assert.ThrowsAny<Exception>(() =>
            SatisServis.SatisKaydet(new List<SepetSatir>(), 0, 0, 1, 0, 0, 0, 0, 0, 0, 1)).Message);
        var sepet = new List<SepetSatir> { Satir(SatisServis.BarkodAra("8690041")!, 1, false) };
        Assert.Equal("Açık hesap satışı için cari seçilmedi.", Assert.ThrowsAny<Exception>(() =>
            SatisServis.SatisKaydet(sepet, 10, 10, 3, 0, 0, 10, 0, 0, 0, 1)).Message);
        Assert.Empty(SatisServis.SonFisler(5));
        Assert.Equal(0m, DepoFisServis.Bakiye(su));
    }
}
