/*
 * Exercises the restaurant POS services and screens against a fresh firm for each test. Every test
 * starts with Kur, which builds one salon, two tables, two menu items, a cheese add-on open to all
 * items and an active waiter, and stores their ids in fields. The Siparis helper opens a ticket on
 * a table and writes a two-soup plus cheese-köfte order worth 335, which most tests then pay,
 * move, discount, report on or push through production. The screen tests open AnaForm and read
 * private controls by reflection. Dispose clears the static active waiter and the login session.
 */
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
    /// <summary>
    /// These ids are filled in by Kur and hold meaningful values only after it has run in the
    /// current test.
    /// </summary>
    int _salon, _m1, _m2;
    /// <summary>
    /// Loaded from the menu by Kur. They stay null until then, which the null-forgiving initialiser
    /// allows.
    /// </summary>
    MenuUrunOzet _corba = null!, _kofte = null!;
    EkOzellikTanim _peynir = null!;

    public void Dispose()
    {
        // AktifGarson is static, so it is cleared here or the next test would start with this
        // test's waiter.
        RestoranOturum.AktifGarson = null;
        Auth.Oturum.Bitir();
    }

    /// <summary>
    /// Returns the message of whatever exception the action throws, and fails the test if the
    /// action throws nothing.
    /// </summary>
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
        // TumUrunler makes the add-on available for every item, which is why the köfte lookup
        // below finds exactly this one.
        RestoranTanimServis.EkOzellikKaydet(new EkOzellikTanim { Grup = "Ekstra", Ozellik = "Peynir", Fiyat = 15, TumUrunler = true });
        RestoranTanimServis.GarsonKaydet(new GarsonTanim { Kodu = "G1", Adi = "Ali", Sifre = "1234" });
        // GarsonGirisDialog'da ad + PIN doğrulanınca GarsonAta'nın yaptığı.
        RestoranOturum.AktifGarson = RestoranTanimServis.Garsonlar(KayitDurum.Aktif).Single();
        // POS'un ürün ızgarası ve ilave penceresinin okuduğu listeler.
        var menu = RestoranTanimServis.MenuUrunleriGrup(grup);
        // The item ids and prices used later come from the menu query, not from the save calls.
        _corba = menu.Single(u => u.Adi == "Çorba");
        _kofte = menu.Single(u => u.Adi == "Köfte");
        // Single fails if the köfte has anything other than exactly one applicable add-on.
        _peynir = RestoranTanimServis.UrunEkOzellikleri(_kofte.StokId).Single();
        return o;
    }

    /// <summary>TaslakSatirEkle'nin kurduğu taslak satır; ilaveler IlaveNotTikla'nın yazdığı gibi (adlar + ek fiyat).</summary>
    static AdisyonSatir Taslak(MenuUrunOzet u, decimal adet, params EkOzellikTanim[] ilaveler)
    {
        // Only non-complimentary add-ons add to the price, and their sum is added once per line
        // rather than per unit. For one köfte with cheese: 1 × 200 + 15 = 215.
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
        // The ticket is opened for 2 guests first. AcikAdisyonGetir then returns that open ticket,
        // whose FisCounter every later call uses.
        AdisyonServis.AdisyonAc(masaId, 2, "", "");
        int fis = AdisyonServis.AcikAdisyonGetir(masaId)!.FisCounter;
        // Both drafts go in one call: soup 2 × 60 = 120 and köfte 215, for a ticket total of 335.
        AdisyonServis.TaslakSatirlariKaydet(fis, new[] { Taslak(_corba, 2), Taslak(_kofte, 1, _peynir) });
        AdisyonServis.AdisyonYazIsaretle(fis);
        return fis;
    }

    /// <summary>
    /// Builds a payment row at rate 1 in TL. The first argument is the payment type, with 1 used
    /// here for cash and 2 for card.
    /// </summary>
    static SatisOdemeRow Odeme(int tip, string ad, decimal tutar) => new(tip, ad, tutar, 1m, "TL", 0, "Tahsilat");

    [Fact]
    public void SalonVeMasalarTanimlanirSilinenMasaUyaridaSayilmaz()
    {
        Kur();
        // Passing the existing id updates M2 rather than adding a table.
        RestoranTanimServis.MasaKaydet(_m2, "M2", _salon, 6, "Pencere", "Köşe");   // MasaKartForm ile düzelt
        var salon = RestoranTanimServis.Departmanlar(KayitDurum.Aktif).Single();
        // MasaSayi counts both tables still attached to the salon.
        Assert.Equal(("S1", "Bahçe", 2), (salon.Kodu, salon.Adi, salon.MasaSayi));
        Assert.Equal(new[] { ("M1", 4, ""), ("M2", 6, "Pencere") }, Masalar(KayitDurum.Aktif).Select(m => (m.MasaNo, m.KisiSayisi, m.MasaGrup)));

        // DepartmanListForm.SilKaydi'nin uyarısı salona bağlı AKTİF masaları sayar.
        RestoranTanimServis.MasaSil(_m2, "M2");
        // With M2 deleted, only M1 still counts as using the salon.
        Assert.Equal(1, RestoranTanimServis.DepartmanKullanan(_salon));
        // The deleted table is still readable under the Silinen state.
        Assert.Equal("M2", Masalar(KayitDurum.Silinen).Single().MasaNo);
        RestoranTanimServis.DepartmanSil(_salon, "Bahçe");
        // The deleted salon no longer appears among the selectable salons.
        Assert.Empty(RestoranTanimServis.DepartmanlarSecim());
    }

    [Fact]
    public void MasayaIlaveliSiparisPanodaDoluGorunur()
    {
        Kur();
        int fis = Siparis(_m1);
        // The köfte line's 215 already includes the cheese price, and its add-on names show in
        // Ilaveler.
        Assert.Equal(new[] { ("Çorba", 2m, 120m, ""), ("Köfte", 1m, 215m, "Peynir") },
            AdisyonServis.AdisyonSatirlariGetir(fis).Select(s => (s.UrunAdi, s.Adet, s.Tutar, s.Ilaveler)));

        // Pano: AnaForm → Restoran POS → Adisyon POS Satış; dolu masada açık tutar, boş masada yalnız numara.
        using var ana = new AnaForm();
        // Ac opens a screen by module and screen name and reports whether it found one.
        Assert.True(ana.Ac("Restoran POS", "Adisyon POS Satış"));
        var pos = Assert.IsType<RestoranPosForm>(ana.AktifEkran);
        // Ana pencere ekranda değil: sekmedeki formun Load'u, gösterilince olacağı gibi elle tetiklenir.
        typeof(Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pos, new object[] { EventArgs.Empty });
        // The table buttons sit in the private _masaGrid, and each button's Tag holds its table
        // id.
        var izgara = (FlowLayoutPanel)typeof(RestoranPosForm).GetField("_masaGrid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pos)!;
        var masalar = izgara.Controls.OfType<PosButton>().ToDictionary(b => (int)b.Tag!, b => b.Text);
        // An occupied table shows its number and its open total on a second line; an empty one
        // shows only the number.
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
        // The tables list M1 first: M1 is now free (0) and M2 occupied (1).
        Assert.Equal(new[] { 0, 1 }, Masalar(KayitDurum.Aktif).Select(m => m.Statu));

        // Index 0 is the soup line, the first draft written.
        AdisyonServis.SatirSil(AdisyonServis.AdisyonSatirlariGetir(fis)[0].Counter);   // çorba satırı iptal
        AdisyonServis.AdisyonIndirimUygula(fis, 10);                            // RestoranIndirimDialog: adisyona %10
        var kofte = AdisyonServis.AdisyonSatirlariGetir(fis).Single();
        // 10 % off the unit price: 200 → 180. The line total is 180 + 15 = 195 because the add-on
        // stays at full price.
        Assert.Equal((180m, 195m), (kofte.BirimFiyat, kofte.Tutar));           // ilave ücreti indirimsiz kalır
        // The same ticket now belongs to M2, and after the soup cancellation its total is just the
        // köfte line.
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
        // Cash 135 plus card 200 covers 335. Kasiyer carries the waiter's code.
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
        // The 100 is split by line totals: 100 × 120 / 335 = 35.82 and 100 × 215 / 335 = 64.18,
        // which sum to exactly 100.
        var dagilim = AdisyonServis.KismiTutarDagit(satirlar, 100);
        Assert.Equal(new[] { 35.82m, 64.18m }, satirlar.Select(s => dagilim[s.Counter].Tutar));
        AdisyonServis.KismiOdemeAl(fis, dagilim, new[] { new SatisOdemeRow(1, "Nakit", 100, 1m, "TL", 0, "Ara Tahsilat") });
        // 335 − 100 leaves 235, and the ticket stays open on M1.
        Assert.Equal((235m, fis), (AdisyonServis.KalanTutar(fis), AdisyonServis.AcikAdisyonGetir(_m1)!.FisCounter));

        AdisyonServis.OdemeAl(fis, _m1, new[] { Odeme(2, "Kredi Kartı", 235) });
        var satis = AdisyonServis.AdisyonAra(DateTime.Today, DateTime.Today).Single();
        // The closed sale combines both payments: cash 100 from the partial payment and card 235
        // at closing.
        Assert.Equal((335m, 100m, 235m), (satis.Toplam, satis.Nakit, satis.Kart));
    }

    [Fact]
    public void GunSonuRaporuKapananVeAcikMasalariToplarGunKapanir()
    {
        Kur();
        // Turns on the program date so that the day-end services can move it forward and back.
        ParamServis.Kaydet("Restoran POS", "Restoran Program Tarihini Kullan", "1");
        AdisyonServis.OdemeAl(Siparis(_m1), _m1, new[] { Odeme(1, "Nakit", 335) });
        // The second order is left open on M2 and is closed only after the day end.
        int acik = Siparis(_m2);

        var rapor = RestoranGunSonuServis.Rapor(DateTime.Today);
        // 670 is both tickets (335 + 335); 335 of it was paid in cash.
        Assert.Equal(new RestoranGunSonuOzet(1, 670, 335, 0, 0, 335), rapor.Ozet);
        Assert.Equal(new[] { new RestoranGunSonuSalon("Bahçe", 335) }, rapor.Salonlar);
        // The product lines show the closed ticket's items only: one köfte at 215 and two soups at
        // 120.
        Assert.Equal(new[] { ("Köfte", 1m, 215m), ("Çorba", 2m, 120m) }, rapor.Urunler.Select(u => (u.Adi, u.Miktar, u.Tutar)));

        // Günü Kapat: program tarihi bir gün ilerler, yeni kapanan adisyon yeni iş gününe yazılır.
        var yarin = DateTime.Today.AddDays(1);
        // GunuKapat returns the new program date, one day ahead.
        Assert.Equal(yarin, RestoranGunSonuServis.GunuKapat());
        AdisyonServis.OdemeAl(acik, _m2, new[] { Odeme(2, "Kredi Kartı", 335) });
        // The ticket closed after the day end is reported under tomorrow's date, with its 335 on
        // card.
        Assert.Equal((1, 335m), (RestoranGunSonuServis.Rapor(yarin).Ozet.AdisyonAdedi, RestoranGunSonuServis.Rapor(yarin).Ozet.Kart));
        // GunuGeriAl moves the program date back to today.
        Assert.Equal(DateTime.Today, RestoranGunSonuServis.GunuGeriAl());
    }

    [Fact]
    public void SalonMasaVeAdisyonKurallari()
    {
        Kur();
        // SALON1 is six characters, one over the five-character limit.
        Assert.Equal("Departman kodu en çok 5 karakter olabilir.", Hata(() => RestoranTanimServis.DepartmanKaydet(0, "SALON1", "Teras", 0, 0, 0)));
        // Name checks ignore case, so a lower-case name clashes with the existing salon.
        Assert.Equal("“bahçe” adında bir departman/salon zaten var.", Hata(() => RestoranTanimServis.DepartmanKaydet(0, "S2", "bahçe", 0, 0, 0)));
        // Çoğalt'ın atladığı numara: aynı salonda aynı masa no reddedilir; başka salonda serbesttir.
        Assert.Equal("Bu salonda “m1” masası zaten var.", Hata(() => RestoranTanimServis.MasaKaydet(0, "m1", _salon, 2, "", "")));
        // The same table number is accepted in a different salon.
        RestoranTanimServis.MasaKaydet(0, "M1", RestoranTanimServis.DepartmanKaydet(0, "S2", "Teras", 0, 0, 0), 2, "", "");

        int fis = Siparis(_m1);
        Assert.Equal("Kaynak ve hedef masa aynı olamaz.", Hata(() => AdisyonServis.MasaTransferi(_m1, _m1)));
        Siparis(_m2);
        // M2 now has its own open ticket, so it cannot receive M1's ticket.
        Assert.StartsWith("Hedef masa dolu", Hata(() => AdisyonServis.MasaTransferi(_m1, _m2)));
        // Ödeme kalemi olmadan kapatma, kalan varken reddedilir; masa açık kalır.
        Assert.EndsWith("ödeme kalemi olmadan masa kapatılamaz.", Hata(() => AdisyonServis.OdemeAl(fis, _m1, Array.Empty<SatisOdemeRow>())));
        // The rejected close leaves the same ticket open on M1.
        Assert.Equal(fis, AdisyonServis.AcikAdisyonGetir(_m1)!.FisCounter);
    }
    [Fact]
    public void YaziciNoktalariTanimlanirMenuTopluGuncellenir()
    {
        Kur();
        int mutfak = RestoranTanimServis.YaziciNoktasiKaydet(0, "Mutfak", "");
        int bar = RestoranTanimServis.YaziciNoktasiKaydet(0, "Bar", "");
        // Maps the salon to the kitchen printer point, with 0 as the last argument.
        RestoranTanimServis.DepartmanYazicisiKaydet(0, _salon, mutfak, "", 0);             // Departman Yazıcı: sipariş
        // Repeating the salon and printer-point pair is rejected even with a different last
        // argument.
        Assert.StartsWith("Bu departman için bu yazıcı noktası zaten tanımlı",
            Hata(() => RestoranTanimServis.DepartmanYazicisiKaydet(0, _salon, mutfak, "", 1)));
        // MenuUrunTopluGuncelleDialog "Uygula": görünen tüm ürünlerde 2. sipariş yazıcısı = Bar.
        var g = new RestoranTanimServis.MenuUrunTopluGuncelleme { SipYazici2Id = bar };
        // Returns the number of items updated, here both menu items.
        Assert.Equal(2, RestoranTanimServis.MenuUrunTopluGuncelle(new[] { _corba.StokId, _kofte.StokId }, g));
        // The database check confirms that the second order-printer column now points to the bar
        // on both items.
        Assert.Equal(2, Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM STOK WHERE POSYAZICIID2=@B", ("@B", bar))));
        Assert.Equal(new[] { "Bar", "Mutfak" }, RestoranTanimServis.YaziciNoktalari(KayitDurum.Aktif).Select(y => y.HedefYeri).OrderBy(x => x));
    }

    [Fact]
    public void PlandaYerlesenMasalarPanodaOradaGorunur()
    {
        Kur();
        // RestoranMasaPlanPanel.Kaydet: sürüklenen iki masanın konumu yazılır.
        RestoranTanimServis.MasaPlanGuncelle(_m1, 216, 366, 0, 0, 0);
        RestoranTanimServis.MasaPlanGuncelle(_m2, 660, 464, 0, 0, 0);
        // This setting makes the POS build the plan panel rather than only the button grid.
        ParamServis.Kaydet("Restoran POS", "Masa Planı Görünümü", "1");

        using var ana = new AnaForm();
        Assert.True(ana.Ac("Restoran POS", "Adisyon POS Satış"));
        var pos = Assert.IsType<RestoranPosForm>(ana.AktifEkran);
        typeof(Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pos, new object[] { EventArgs.Empty });
        var plan = (RestoranMasaPlanPanel)typeof(RestoranPosForm).GetField("_masaPlan", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pos)!;
        // The panel keeps the tables it loaded in a private list, which carries the saved
        // positions.
        var masalar = (List<MasaTanim>)typeof(RestoranMasaPlanPanel).GetField("_masalar", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(plan)!;
        Assert.Equal(new[] { ("M1", 216, 366), ("M2", 660, 464) }, masalar.Select(m => (m.MasaNo, m.XPos, m.YPos)));
    }

    [Fact]
    public void DashboardVeSatisRaporuSiparisleriToplar()
    {
        Kur();
        // The closed ticket is paid 135 in cash and 200 by card.
        AdisyonServis.OdemeAl(Siparis(_m1), _m1, new[] { Odeme(1, "Nakit", 135), Odeme(2, "Kredi Kartı", 200) });
        Siparis(_m2);                                                            // açık masa: ciroya girmez

        var d = RestoranRaporServis.Ozet(DateTime.Today, DateTime.Today);        // RestoranDashboardForm "Getir"
        // The closed ticket gives one ticket and 335 of turnover. AcikMasa shows the 335 still
        // open on M2.
        Assert.Equal((1, 335m, 135m, 200m, 335m), (d.Ozet.AdisyonSayisi, d.Ozet.ToplamCiro, d.Ozet.Nakit, d.Ozet.Kart, d.Ozet.AcikMasa));
        // The waiter is credited with the closed ticket only.
        Assert.Equal(("Ali", 335m, 1), (d.Garson.Single().Ad, d.Garson.Single().Satis, d.Garson.Single().AdisyonSayisi));
        // Grup/Ürün Satış raporu (rapor karosu): açık masa dahil satırlar.
        var urun = RestoranRaporServis.UrunSatisRapor(DateTime.Today, DateTime.Today);
        // The product report includes the open table: 2 köfte × 215 = 430 and 4 soups × 60 = 240.
        Assert.Equal(new[] { ("Köfte", 2m, 430m), ("Çorba", 4m, 240m) }, urun.OrderByDescending(u => u.SatisTutar).Select(u => (u.UrunAdi, u.SatisAdet, u.SatisTutar)));
    }

    [Fact]
    public void TanimliIndirimPosdaListelenirVeUygulanir()
    {
        Kur();
        // A discount without a name is refused.
        Assert.Equal("İndirim adı boş olamaz.", Hata(() => RestoranTanimServis.IndirimKaydet(new IndirimTanim { IndOrani = 10, Aktif = true })));
        RestoranTanimServis.IndirimKaydet(new IndirimTanim { Adi = "Öğle İndirimi", IndOrani = 10, Aktif = true });
        int fis = Siparis(_m1);
        // RestoranIndirimDialog "Tanımlı İndirimler" düğmesi, adisyon kapsamında oranı uygular.
        var tanim = RestoranTanimServis.Indirimler(KayitDurum.Aktif).Single();
        // The defined rate is applied to the whole ticket.
        AdisyonServis.AdisyonIndirimUygula(fis, tanim.IndOrani);
        Assert.Equal(("Öğle İndirimi", 303m), (tanim.Adi, AdisyonServis.AcikAdisyonGetir(_m1)!.Toplam));  // 108 + 180 + 15
    }

    [Fact]
    public void UretimAktarimiNetFiyatlaYazilirReceteStoguDuser()
    {
        var o = Kur();
        // Re-saves the salon with the firm's depot in all three depot slots, so that transfer and
        // production have a depot to post to.
        RestoranTanimServis.DepartmanKaydet(_salon, "S1", "Bahçe", o.DepoId, o.DepoId, o.DepoId);
        // The raw material is inserted straight into STOK as a KG item of type Hammadde.
        int kiyma = o.Ekle("INSERT INTO STOK (FIRMAID, SUBEID, KODU, ADI, BIRIM, TURU, SIL) VALUES (@F, @S, 'HM1', 'Kıyma', 'KG', 'Hammadde', 0)",
            ("@F", o.FirmaId), ("@S", o.SubeId));
        // Recipe: each köfte consumes 0.15 KG of the raw material at a unit cost of 400.
        RestoranTanimServis.ReceteKaydet(_kofte.StokId, new List<MenuUrunReceteSatir> { new() { StokId = kiyma, Birim = "KG", Miktar = 0.15m, BirimMaliyet = 400 } });
        int fis = Siparis(_m1);
        AdisyonServis.AdisyonIndirimUygula(fis, 10);
        // After 10 % off, 2 × 54 + 180 + 15 = 303 is paid in cash, which closes the ticket.
        AdisyonServis.OdemeAl(fis, _m1, new[] { Odeme(1, "Nakit", 303) });

        // RestoranUretimForm: 1) Aktarım Yap, 2) Üretim Yap.
        Assert.Equal(1, RestoranUretimServis.AktarimYap(DateTime.Today, DateTime.Today).OlusturulanFis);
        // Production then processes that fiche once.
        Assert.Equal(1, RestoranUretimServis.UretimYap(DateTime.Today, DateTime.Today).UretilenFis);
        // Reads every depot fiche line, ordered by fiche and stock id, so the sequence below is
        // fixed.
        var satirlar = SpHelper.SorguTablo(
            "SELECT D.ISLEM, I.STOKID, I.MIKTAR, I.BFIYAT FROM DEPOFIS D JOIN DEPOFISISL I ON I.DEPOFISID=D.DEPOFISID ORDER BY D.DEPOFISID, I.STOKID").Rows
            .Cast<System.Data.DataRow>().Select(r => ((string)r["ISLEM"], (int)r["STOKID"], (decimal)r["MIKTAR"], (decimal)r["BFIYAT"]));
        // İndirim satırın birim fiyatına zaten yazılı: aktarım ikinci kez indirmez (54 / 180).
        Assert.Equal(new[] { ("SATIS", _corba.StokId, 2m, 54m), ("SATIS", _kofte.StokId, 1m, 180m), ("TUKETIM", kiyma, 0.15m, 400m) }, satirlar);
        // No transfer fiche is left unproduced.
        Assert.Equal(0, RestoranUretimServis.Listele(DateTime.Today, DateTime.Today).Count(f => !f.Uretildi && f.Aciklama == "POS AKTARIM"));
    }

    [Fact]
    public void RezervasyonKaydedilirListelenir()
    {
        Kur();
        var yarin = DateTime.Today.AddDays(1).AddHours(20);
        RestoranRezervasyon Rez(string ad) => new()
        { AdSoyad = ad, Telefon = "0532 123 45 67", Kisi = 2, Baslangic = yarin, Bitis = yarin.AddHours(2), DepId = _salon, MasaIdler = new() { _m1, _m2 } };
        // An empty name is refused before anything is stored.
        Assert.Equal("Ad Soyad girin.", Hata(() => RestoranRezervasyonServis.Kaydet(Rez(""))));
        RestoranRezervasyonServis.Kaydet(Rez("Mehmet Yılmaz"));                 // RestoranRezervasyonKartForm "Kaydet"

        var r = RestoranRezervasyonServis.Listele(DateTime.Today, DateTime.Today.AddDays(7)).Single();   // RestoranRezervasyonForm
        // The phone is stored with its spaces removed. The salon name is resolved from DepId, and
        // a new booking starts as waiting.
        Assert.Equal(("Mehmet Yılmaz", "05321234567", yarin, "Bahçe", "Bekliyor"), (r.AdSoyad, r.Telefon, r.Baslangic, r.DepAdi, r.DurumAdi));
        // Both tables are kept with the booking.
        Assert.Equal(new[] { _m1, _m2 }, r.MasaIdler.OrderBy(x => x));
    }

    [Fact]
    public void BekletilenSiparisListelenirSonraGonderilir()
    {
        Kur();
        AdisyonServis.AdisyonAc(_m1, 2, "", "");
        int fis = AdisyonServis.AcikAdisyonGetir(_m1)!.FisCounter;
        var corba = Taslak(_corba, 1);
        corba.Beklet = true; corba.Not = AdisyonServis.BekletEtiket;           // POS "Beklet" taslak satırda
        // The köfte goes out normally while the soup line is held.
        AdisyonServis.TaslakSatirlariKaydet(fis, new[] { Taslak(_kofte, 1), corba });
        AdisyonServis.AdisyonYazIsaretle(fis);

        // M1 appears among the tables with held lines, identified by its ticket.
        Assert.Equal(("M1", fis), AdisyonServis.BekletilenMasalar().Select(a => (a.MasaNo, a.FisCounter)).Single());   // "Bekletilen"
        // Releasing returns the number of held lines freed, here one.
        Assert.Equal(1, AdisyonServis.BekleyenleriSerbestBirak(fis));           // "Bekleyenleri Gönder"
        Assert.Empty(AdisyonServis.BekletilenMasalar());
        // After the release one line reports as sent and one does not.
        Assert.Equal(new[] { false, true }, AdisyonServis.AdisyonSatirlariGetir(fis).Select(s => s.Gonderildi).OrderBy(x => x));
    }
}
