using System.Reflection;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Restoran POS: salon ve masa tanımları, masaya sipariş, masa aktarma / satır iptali / indirim, ödeme ve gün sonu —
/// tanım ekranlarının ve RestoranPosForm'un (ve açtığı diyalogların) çağırdığı servisler üzerinden.
/// </summary>
public class RestoranTestleri : IDisposable
{
    int _salon, _m1, _m2;
    MenuUrunOzet _corba = null!, _kofte = null!;
    EkOzellikTanim _peynir = null!;

    public void Dispose()
    {
        RestoranOturum.AktifGarson = null;
        Auth.Oturum.Bitir();
    }

    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;
    static List<MasaTanim> Masalar(KayitDurum d) => RestoranTanimServis.Masalar(d);

    /// <summary>Restoran modüllü firma: bir salon, iki masa, iki menü ürünü, tüm ürünlere açık bir ilave ve girişi yapılmış garson.</summary>
    FirmaOrtami Kur()
    {
        var o = new FirmaOrtami(14);
        o.OturumAc(o.KullaniciEkle("KASA1", "1", true));
        _salon = RestoranTanimServis.DepartmanKaydet(0, "S1", "Bahçe", 0, 0, 0);
        _m1 = RestoranTanimServis.MasaKaydet(0, "M1", _salon, 4, "", "");
        _m2 = RestoranTanimServis.MasaKaydet(0, "M2", _salon, 2, "", "");
        int grup = RestoranTanimServis.MenuGrubuKaydet(0, "YEM", "Yemekler", "", "1", "", true, "1");
        RestoranTanimServis.MenuUrunKaydet(new MenuUrunKart { Kodu = "C1", Adi = "Çorba", GrupId = grup, Fiyat = 60 });
        RestoranTanimServis.MenuUrunKaydet(new MenuUrunKart { Kodu = "K1", Adi = "Köfte", GrupId = grup, Fiyat = 200 });
        RestoranTanimServis.EkOzellikKaydet(new EkOzellikTanim { Grup = "Ekstra", Ozellik = "Peynir", Fiyat = 15, TumUrunler = true });
        RestoranTanimServis.GarsonKaydet(new GarsonTanim { Kodu = "G1", Adi = "Ali", Sifre = "1234" });
        // GarsonGirisDialog'da ad + PIN doğrulanınca GarsonAta'nın yaptığı.
        RestoranOturum.AktifGarson = RestoranTanimServis.Garsonlar(KayitDurum.Aktif).Single();
        // POS'un ürün ızgarası ve ilave penceresinin okuduğu listeler.
        var menu = RestoranTanimServis.MenuUrunleriGrup(grup);
        _corba = menu.Single(u => u.Adi == "Çorba");
        _kofte = menu.Single(u => u.Adi == "Köfte");
        _peynir = RestoranTanimServis.UrunEkOzellikleri(_kofte.StokId).Single();
        return o;
    }

    /// <summary>TaslakSatirEkle'nin kurduğu taslak satır; ilaveler IlaveNotTikla'nın yazdığı gibi (adlar + ek fiyat).</summary>
    static AdisyonSatir Taslak(MenuUrunOzet u, decimal adet, params EkOzellikTanim[] ilaveler)
    {
        decimal ek = ilaveler.Where(e => !e.Ikram).Sum(e => e.Fiyat);
        return new AdisyonSatir
        {
            StokId = u.StokId, UrunAdi = u.Adi, Barkod = u.Barkod, Adet = adet, BirimFiyat = u.Fiyat, EkFiyat = ek,
            Tutar = adet * u.Fiyat + ek, TaslakIlaveIds = ilaveler.Select(e => e.Id).ToList(),
            Ilaveler = string.Join(", ", ilaveler.Select(e => e.Ozellik)),
        };
    }

    /// <summary>POS "Kaydet" (TaslakiFlushEt): adisyon açılır, 2 çorba + peynirli köfte tek işlemde yazılır, sipariş gönderildi işaretlenir.</summary>
    int Siparis(int masaId)
    {
        AdisyonServis.AdisyonAc(masaId, 2, "", "");
        int fis = AdisyonServis.AcikAdisyonGetir(masaId)!.FisCounter;
        AdisyonServis.TaslakSatirlariKaydet(fis, new[] { Taslak(_corba, 2), Taslak(_kofte, 1, _peynir) });
        AdisyonServis.AdisyonYazIsaretle(fis);
        return fis;
    }

    static SatisOdemeRow Odeme(int tip, string ad, decimal tutar) => new(tip, ad, tutar, 1m, "TL", 0, "Tahsilat");

    [Fact]
    public void SalonVeMasalarTanimlanirSilinenMasaUyaridaSayilmaz()
    {
        Kur();
        RestoranTanimServis.MasaKaydet(_m2, "M2", _salon, 6, "Pencere", "Köşe");   // MasaKartForm ile düzelt
        var salon = RestoranTanimServis.Departmanlar(KayitDurum.Aktif).Single();
        Assert.Equal(("S1", "Bahçe", 2), (salon.Kodu, salon.Adi, salon.MasaSayi));
        Assert.Equal(new[] { ("M1", 4, ""), ("M2", 6, "Pencere") }, Masalar(KayitDurum.Aktif).Select(m => (m.MasaNo, m.KisiSayisi, m.MasaGrup)));

        // DepartmanListForm.SilKaydi'nin uyarısı salona bağlı AKTİF masaları sayar.
        RestoranTanimServis.MasaSil(_m2, "M2");
        Assert.Equal(1, RestoranTanimServis.DepartmanKullanan(_salon));
        Assert.Equal("M2", Masalar(KayitDurum.Silinen).Single().MasaNo);
        RestoranTanimServis.DepartmanSil(_salon, "Bahçe");
        Assert.Empty(RestoranTanimServis.DepartmanlarSecim());
    }

    [Fact]
    public void MasayaIlaveliSiparisPanodaDoluGorunur()
    {
        Kur();
        int fis = Siparis(_m1);
        Assert.Equal(new[] { ("Çorba", 2m, 120m, ""), ("Köfte", 1m, 215m, "Peynir") },
            AdisyonServis.AdisyonSatirlariGetir(fis).Select(s => (s.UrunAdi, s.Adet, s.Tutar, s.Ilaveler)));

        // Pano: AnaForm → Restoran POS → Adisyon POS Satış; dolu masada açık tutar, boş masada yalnız numara.
        using var ana = new AnaForm();
        Assert.True(ana.Ac("Restoran POS", "Adisyon POS Satış"));
        var pos = Assert.IsType<RestoranPosForm>(ana.AktifEkran);
        // Ana pencere ekranda değil: sekmedeki formun Load'u, gösterilince olacağı gibi elle tetiklenir.
        typeof(Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pos, new object[] { EventArgs.Empty });
        var izgara = (FlowLayoutPanel)typeof(RestoranPosForm).GetField("_masaGrid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pos)!;
        var masalar = izgara.Controls.OfType<PosButton>().ToDictionary(b => (int)b.Tag!, b => b.Text);
        Assert.Equal("M1\n335,00 ₺", masalar[_m1]);
        Assert.Equal("M2", masalar[_m2]);
    }

    [Fact]
    public void MasaAktarilirSatirIptalEdilirIndirimUygulanir()
    {
        Kur();
        int fis = Siparis(_m1);
        AdisyonServis.MasaTransferi(_m1, _m2);                                  // RestoranMasaAktarForm
        Assert.Null(AdisyonServis.AcikAdisyonGetir(_m1));
        Assert.Equal(new[] { 0, 1 }, Masalar(KayitDurum.Aktif).Select(m => m.Statu));

        AdisyonServis.SatirSil(AdisyonServis.AdisyonSatirlariGetir(fis)[0].Counter);   // çorba satırı iptal
        AdisyonServis.AdisyonIndirimUygula(fis, 10);                            // RestoranIndirimDialog: adisyona %10
        var kofte = AdisyonServis.AdisyonSatirlariGetir(fis).Single();
        Assert.Equal((180m, 195m), (kofte.BirimFiyat, kofte.Tutar));           // ilave ücreti indirimsiz kalır
        Assert.Equal((fis, 195m), (AdisyonServis.AcikAdisyonGetir(_m2)!.FisCounter, AdisyonServis.AcikAdisyonGetir(_m2)!.Toplam));
    }

    [Fact]
    public void NakitKartParcaliOdemeMasayiKapatirSatisiYazar()
    {
        Kur();
        int fis = Siparis(_m1);
        // RestoranOdemeSecimDialog.KarmaOde: nakit kısmı + kalanı kredi kartı.
        AdisyonServis.OdemeAl(fis, _m1, new[] { Odeme(1, "Nakit", 135), Odeme(2, "Kredi Kartı", 200) });

        Assert.Null(AdisyonServis.AcikAdisyonGetir(_m1));
        Assert.Equal(0, Masalar(KayitDurum.Aktif).Single(m => m.Id == _m1).Statu);
        var satis = AdisyonServis.AdisyonAra(DateTime.Today, DateTime.Today).Single();
        Assert.Equal((fis, 335m, 135m, 200m, "G1"), (satis.FisCounter, satis.Toplam, satis.Nakit, satis.Kart, satis.Kasiyer));
        Assert.Equal(new[] { ("Nakit", 135m), ("Kredi Kartı", 200m) },
            AdisyonServis.AdisyonOdemeleriGetir(fis).Select(x => (x.OdemeTuru, x.Tutar)));
    }

    [Fact]
    public void AraOdemeSatirlaraDagitilirKalanKapanistaOdenir()
    {
        Kur();
        int fis = Siparis(_m1);
        // RestoranOdemeSecimDialog.Ode, kalandan az tutarla: ara ödeme satırlara kalanları oranında dağıtılır.
        var satirlar = AdisyonServis.AdisyonSatirlariGetir(fis);
        var dagilim = AdisyonServis.KismiTutarDagit(satirlar, 100);
        Assert.Equal(new[] { 35.82m, 64.18m }, satirlar.Select(s => dagilim[s.Counter].Tutar));
        AdisyonServis.KismiOdemeAl(fis, dagilim, new[] { new SatisOdemeRow(1, "Nakit", 100, 1m, "TL", 0, "Ara Tahsilat") });
        Assert.Equal((235m, fis), (AdisyonServis.KalanTutar(fis), AdisyonServis.AcikAdisyonGetir(_m1)!.FisCounter));

        AdisyonServis.OdemeAl(fis, _m1, new[] { Odeme(2, "Kredi Kartı", 235) });
        var satis = AdisyonServis.AdisyonAra(DateTime.Today, DateTime.Today).Single();
        Assert.Equal((335m, 100m, 235m), (satis.Toplam, satis.Nakit, satis.Kart));
    }

    [Fact]
    public void GunSonuRaporuKapananVeAcikMasalariToplarGunKapanir()
    {
        Kur();
        ParamServis.Kaydet("Restoran POS", "Restoran Program Tarihini Kullan", "1");
        AdisyonServis.OdemeAl(Siparis(_m1), _m1, new[] { Odeme(1, "Nakit", 335) });
        int acik = Siparis(_m2);

        var rapor = RestoranGunSonuServis.Rapor(DateTime.Today);
        Assert.Equal(new RestoranGunSonuOzet(1, 670, 335, 0, 0, 335), rapor.Ozet);
        Assert.Equal(new[] { new RestoranGunSonuSalon("Bahçe", 335) }, rapor.Salonlar);
        Assert.Equal(new[] { ("Köfte", 1m, 215m), ("Çorba", 2m, 120m) }, rapor.Urunler.Select(u => (u.Adi, u.Miktar, u.Tutar)));

        // Günü Kapat: program tarihi bir gün ilerler, yeni kapanan adisyon yeni iş gününe yazılır.
        var yarin = DateTime.Today.AddDays(1);
        Assert.Equal(yarin, RestoranGunSonuServis.GunuKapat());
        AdisyonServis.OdemeAl(acik, _m2, new[] { Odeme(2, "Kredi Kartı", 335) });
        Assert.Equal((1, 335m), (RestoranGunSonuServis.Rapor(yarin).Ozet.AdisyonAdedi, RestoranGunSonuServis.Rapor(yarin).Ozet.Kart));
        Assert.Equal(DateTime.Today, RestoranGunSonuServis.GunuGeriAl());
    }

    [Fact]
    public void SalonMasaVeAdisyonKurallari()
    {
        Kur();
        Assert.Equal("Departman kodu en çok 5 karakter olabilir.", Hata(() => RestoranTanimServis.DepartmanKaydet(0, "SALON1", "Teras", 0, 0, 0)));
        Assert.Equal("“bahçe” adında bir departman/salon zaten var.", Hata(() => RestoranTanimServis.DepartmanKaydet(0, "S2", "bahçe", 0, 0, 0)));
        // Çoğalt'ın atladığı numara: aynı salonda aynı masa no reddedilir; başka salonda serbesttir.
        Assert.Equal("Bu salonda “m1” masası zaten var.", Hata(() => RestoranTanimServis.MasaKaydet(0, "m1", _salon, 2, "", "")));
        RestoranTanimServis.MasaKaydet(0, "M1", RestoranTanimServis.DepartmanKaydet(0, "S2", "Teras", 0, 0, 0), 2, "", "");

        int fis = Siparis(_m1);
        Assert.Equal("Kaynak ve hedef masa aynı olamaz.", Hata(() => AdisyonServis.MasaTransferi(_m1, _m1)));
        Siparis(_m2);
        Assert.StartsWith("Hedef masa dolu", Hata(() => AdisyonServis.MasaTransferi(_m1, _m2)));
        // Ödeme kalemi olmadan kapatma, kalan varken reddedilir; masa açık kalır.
        Assert.EndsWith("ödeme kalemi olmadan masa kapatılamaz.", Hata(() => AdisyonServis.OdemeAl(fis, _m1, Array.Empty<SatisOdemeRow>())));
        Assert.Equal(fis, AdisyonServis.AcikAdisyonGetir(_m1)!.FisCounter);
    }
}
