/*
 * Tests follow a tour booking priced from an agency tariff or the program's fallback price, the
 * booking card recalculating price and rate on its own controls, a car rental from reservation to
 * return with its report and sales slip, and a pitch agenda with a weekly subscription feeding the
 * pitch report. Amounts are traced end to end: prices to TL through the stored exchange rate,
 * bookings to account balances, rentals and closed sessions to sales slips. One test drives the
 * booking form itself, showing it and reading its private controls through reflection. Each test
 * uses its own environment and user session, ended in Dispose.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;
using ElmeMex.Masaustu.RentCar;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Tur rezervasyonu, Rent a Car kiralaması ve halı saha ajandası/aboneliği — kart ve liste ekranlarının
/// (TurRezervasyonKartForm, RentCarKiralamaListForm/TeslimAlForm, SahaAjandaForm, SahaAboneKartForm) çağırdığı servisler üzerinden.
/// </summary>
public class TurRentCarTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;
    static readonly DateTime Bugun = DateTime.Today;

    [Fact]
    public void TurRezervasyonuAcenteTarifesindenFiyatlanirMuhasebeFisiKesilir()
    {
        var o = new FirmaOrtami(347);
        o.OturumAc(o.KullaniciEkle("TUR1", "1", true));
        // Stores one EURO rate pair for today only; the first value, 35, is the one the amounts
        // below are converted with.
        SatisServis.KurKaydet(Bugun, new() { ["EURO"] = (35m, 36m) });
        int acenteHesap = Kayit.Cari("Sun Tur"), gelir = Kayit.Cari("Tur Gelirleri", 600);
        int otel = TurOtelServis.OtelKaydet(0, "O1", "Sea Otel", "", "", "", "", "", "", "", "", 12, 0, 0, 0, "TL", 1, null, null, null);
        // The first price, 30, is the per-person fallback used outside any tariff; the last
        // argument is the income account credited for bookings.
        int program = TurProgramServis.ProgramKaydet(0, "P1", "Tekne Turu", 30, 40, 15, 20, "EURO", null, "SABAH", gelir);
        int acente = TurAcenteServis.AcenteKaydet(0, 0, "", "A1", "Sun Tur", "", "", "", "", "", "", "", "", 0, acenteHesap,
            "", "", "", "", "EURO", "NAKİT", false, true, false, false, "", "", "", true);
        // TurAcenteFiyatKartForm: bu ayın tarifesi (çift kişilik fiyat 40 → kişi başı 20).
        TurAcenteFiyatServis.FiyatKaydet(0, acente, program, Bugun.AddDays(-10), Bugun.AddDays(30), 25, 40, 10, 5, "EURO");

        // "Fiyat Hesapla": tarife içinde 3 yetişkin + 1 çocuk; tarife dışında programın acenta fiyatı.
        var tarifeli = TurRezervasyonServis.FiyatHesapla(acente, program, Bugun.AddDays(1), 3, 1, 0, false);
        // Day 1 falls inside the tariff window of −10 to +30 days, day 45 outside it.
        var tarifesiz = TurRezervasyonServis.FiyatHesapla(acente, program, Bugun.AddDays(45), 2, 0, 0, false);
        // Inside the tariff: 3 adults × (double price 40 / 2 = 20) + 1 child × 10 = 70.
        Assert.Equal((70m, "EURO", true), (tarifeli.ToplamFiyat, tarifeli.Doviz, tarifeli.TarifeBulundu));
        // Outside the tariff: 2 × the program's 30 = 60.
        Assert.Equal((60m, false), (tarifesiz.ToplamFiyat, tarifesiz.TarifeBulundu));

        // TurRezervasyonKartForm.Kaydet: TL tutarı = ücret × tur tarihinin kuru.
        TurRezervasyon Rez(string misafir, DateTime tarih, decimal kisi, decimal cck, decimal ucret, int otelId = 0)
        {
            // Only today's rate exists; the TL amounts asserted below show that both later tour
            // dates resolve to it.
            decimal kur = TurRezervasyonServis.KurBul(tarih, "EURO");
            // The open balance starts equal to the TL amount, since no payment is entered.
            return new TurRezervasyon
            {
                Tarih = tarih, MisafirAdi = misafir, OdaNo = "101", AcentaId = acente, ProgramId = program, OtelId = otelId,
                Kisi = kisi, Cck = cck, ToplamKisi = kisi + cck, ToplamUcret = ucret, DovizKodu = "EURO", DovizKuru = kur,
                TlTutar = ucret * kur, AcikHesap = ucret * kur,
            };
        }
        // OtelId left at its default 0 is refused.
        Assert.Equal("Otel seçiniz.", Hata(() => TurRezervasyonServis.RezervasyonKaydet(Rez("Eksik Otel", Bugun.AddDays(1), 2, 0, 60))));
        TurRezervasyonServis.RezervasyonKaydet(Rez("Anna Schmidt", Bugun.AddDays(1), 3, 1, tarifeli.ToplamFiyat, otel));
        TurRezervasyonServis.RezervasyonKaydet(Rez("Peter Braun", Bugun.AddDays(45), 2, 0, tarifesiz.ToplamFiyat, otel));

        var liste = TurRezervasyonServis.Rezervasyonlar(Bugun, Bugun.AddDays(60), KayitDurum.Aktif);
        // TL amounts are 70 × 35 = 2450 and 60 × 35 = 2100; together 4550, which the agency
        // account owes and the income account shows as −4550.
        Assert.Equal(new[] { ("Anna Schmidt", 70m, 2450m, "Sea Otel", "Tekne Turu"), ("Peter Braun", 60m, 2100m, "Sea Otel", "Tekne Turu") },
            liste.Select(r => (r.MisafirAdi, r.ToplamUcret, r.TlTutar, r.OtelAdi, r.ProgramAdi)));
        // Kaydet her rezervasyona muhasebe fişi keser: acenta borçlanır, programın gelir hesabı alacaklanır.
        Assert.Equal((4550m, -4550m), (CariServis.AdVeBakiye(acenteHesap).Bakiye, CariServis.AdVeBakiye(gelir).Bakiye));
    }

    [Fact]
    public void RezervasyonKartindaDovizDegisinceKurTurTarihindenAlinir()
    {
        var o = new FirmaOrtami(347);
        o.OturumAc(o.KullaniciEkle("TUR2", "1", true));
        // The currency code is "EUR" here, matching the code the program and agency carry, and the
        // rate is looked up by that code.
        SatisServis.KurKaydet(Bugun, new() { ["EUR"] = (35m, 36m) });
        TurOtelServis.OtelKaydet(0, "O1", "Sea Otel", "", "", "", "", "", "", "", "", 12, 0, 0, 0, "TL", 1, null, null, null);
        TurProgramServis.ProgramKaydet(0, "P1", "Tekne Turu", 30, 40, 15, 20, "EUR", null, "SABAH", Kayit.Cari("Tur Gelirleri", 600));
        TurAcenteServis.AcenteKaydet(0, 0, "", "A1", "Sun Tur", "", "", "", "", "", "", "", "", 0, Kayit.Cari("Sun Tur"),
            "", "", "", "", "EUR", "NAKİT", false, true, false, false, "", "", "", true);

        // Yeni kart TL ve kur 1 ile açılır; "Fiyat Hesapla" programın dövizine (EUR) geçince kur yeniden okunur.
        using var f = new Forms.TurRezervasyonKartForm(null);
        // Show raises the form's Load, so the controls are filled before they are read or changed.
        f.Show();
        // Reads a private field of the form by name; a renamed field fails the cast with an
        // exception.
        T Alan<T>(string ad) => (T)typeof(Forms.TurRezervasyonKartForm).GetField(ad, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f)!;
        Alan<NumericUpDown>("_kisi").Value = 2;
        // PerformClick raises the button's Click as a user click would.
        Alan<Button>("_fiyatHesaplaBtn").PerformClick();
        // No tariff exists here, so the price is 2 × 30 = 60 EUR; the rate moves from the card's
        // initial 1 to 35 and TL becomes 60 × 35 = 2100, shown without decimals.
        Assert.Equal(("60", "EUR", "35", "2100"),
            (Alan<TextBox>("_toplamUcret").Text, Alan<ComboBox>("_dovizKodu").Text, Alan<TextBox>("_dovizKuru").Text, Alan<TextBox>("_tlTutar").Text));
    }

    [Fact]
    public void KiralamaRezervasyondanTeslimeVeIadeyeGiderRaporTutar()
    {
        var o = new FirmaOrtami(15);
        o.OturumAc(o.KullaniciEkle("RC1", "1", true));
        int cari = Kayit.Cari("Ayşe Kaya");
        int arac = RentCarAracServis.AracKaydet(0, "07 abc 01", "Fiat", "Egea", "2022", "Beyaz", "Manuel", "Dizel", "Ekonomi", 5,
            "", "", 10000, 1000, null, null, "TL", 0, "", 0, 0, true, "");
        int musteri = RentCarMusteriServis.MusteriKaydet(0, "Ayşe Kaya", "12345678901", "", "TR", null, "05551112233", "", "",
            "E123", "B", null, cari, "");
        // Refused when both the TC identity and the passport numbers are empty.
        Assert.Equal("TC Kimlik No ya da Pasaport No giriniz.",
            Hata(() => RentCarMusteriServis.MusteriKaydet(0, "John Doe", "", "", "GB", null, "", "", "", "", "", null, 0, "")));

        // RentCarKiralamaKartForm: 3 günlük rezervasyon, kapora ve bir ek hizmet (RentCarHizmetGirisForm).
        DateTime bas = Bugun.AddHours(10), bit = bas.AddDays(3);
        // Both attempts share every field except the start date, so only the overlap decides the
        // second one.
        RentCarKiralama Kiralama(DateTime b) => new()
        {
            AracId = arac, AracPlaka = "07 ABC 01", MusteriId = musteri, MusteriAdi = "Ayşe Kaya", CariId = cari,
            BasTarihi = b, BitTarihi = b.AddDays(3), GunlukUcret = 1000, Kapora = 500, Durum = RentCarKiralamaDurum.Rezerve,
        };
        int id = RentCarKiralamaServis.KiralamaKaydet(Kiralama(bas), new[] { new RentCarKiralamaHizmet { Aciklama = "Bebek Koltuğu", Tutar = 150 } });
        // A start one day later falls inside the first 3-day booking; StartsWith because the
        // message continues.
        Assert.StartsWith("“07 ABC 01” bu tarih aralığında müsait değil",
            Hata(() => RentCarKiralamaServis.KiralamaKaydet(Kiralama(bas.AddDays(1)), Array.Empty<RentCarKiralamaHizmet>())));

        // Kiralamalar listesi: "Teslim Et" (araç çıkar), sonra "Teslim Al" (RentCarTeslimAlForm.Kaydet'in hesabı).
        RentCarKiralamaServis.KiralamaDurumGuncelle(id, RentCarKiralamaDurum.Aktif);
        var k = RentCarKiralamaServis.Kiralamalar(Bugun, Bugun).Single();
        // Three days at 1000 give 3000; the 150 service is kept apart from the rent.
        Assert.Equal((RentCarKiralamaDurum.Aktif, 3m, 3000m), (k.Durum, k.GunSayisi, k.KiraTutari));
        // Mirrors the return form: rent plus services minus deposit and amounts paid, 3000 + 150 −
        // 500 = 2650 when nothing else has been paid.
        decimal odenecek = 3 * k.GunlukUcret + k.HizmetTutari - (k.Kapora + k.Odenen);
        // Closes at the planned return time with 10450 km; the returned id is the slip then stored
        // on the rental.
        int fisId = RentCarKiralamaServis.KiralamaKapat(k, bit, 10450, "Dolu", "", 0, 1, odenecek, 0, k.Kapora + k.Odenen);
        // A 400 fuel expense entered by hand for the same car shows up as expense in the report.
        RentCarAracIslemServis.IslemKaydet(0, arac, Bugun, false, "Yakıt", 400, "Depo dolumu", 0);

        var kapali = RentCarKiralamaServis.TumKiralamalar().Single();
        // Completed status, the slip id, the 150 service and the end km are all stored.
        Assert.Equal((RentCarKiralamaDurum.Tamamlandi, (int?)fisId, 150m, (int?)10450), (kapali.Durum, kapali.DepoFisId, kapali.HizmetTutari, kapali.KmBitis));
        // RentCarRaporForm: kira geliri otomatik yazılır, gider elle; araç bazında net kâr.
        var ozet = RentCarRaporServis.Ozet(Bugun, bit);
        // Income is the rent only, 3000, without the service; 3000 − 400 = 2600; no car is on rent
        // after the return.
        Assert.Equal((1, 0, 3000m, 400m, 2600m), (ozet.TamamlananKiralama, ozet.KiradakiArac, ozet.ToplamGelir, ozet.ToplamGider, ozet.NetKar));
        Assert.Equal(("07 ABC 01", 3000m, 400m, 2600m), RentCarRaporServis.AracBazliKarlilik(Bugun, bit).Single());
        // Satış fişi kira + hizmeti keser; teslim alırken tahsil edilen + kapora fişin tutarını karşılamalı.
        var fis = SatisServis.SonFisler(5).Single();
        // The slip carries rent plus service, 3000 + 150 = 3150; the 2650 cash plus the 500
        // deposit covers it.
        Assert.Equal((3150m, 3150m), (fis.Tutar, fis.Nakit + k.Kapora));
    }

    [Fact]
    public void SahaAjandasiVeAbonelikHaftalikSeanslariRaporaYansir()
    {
        var o = new FirmaOrtami(383);
        o.OturumAc(o.KullaniciEkle("SAHA1", "1", true));
        // TamSaatZorunlu refuses starts that are not on the hour.
        int saha = HaliSahaServis.SahaKaydet(new SahaTanim { Kodu = "S1", Adi = "Saha 1", SaatlikUcret = 600, TamSaatZorunlu = true });
        // Bitis adds the duration in minutes to the start, so (19, 0, 90) books 19:00 to 20:30.
        Rezervasyon Rez(int saat, int dakika, int sure) => new()
        {
            SahaId = saha, Tarih = Bugun, Baslangic = Bugun.AddHours(saat).AddMinutes(dakika),
            Bitis = Bugun.AddHours(saat).AddMinutes(dakika + sure), MusteriAdi = "Ali Veli", MusteriTel = "05550000000",
        };
        // Ajandadan yeni rezervasyon (RezervasyonKartForm): 19:00-20:30; yarım saat başlangıç ve çakışma reddedilir.
        int rezId = HaliSahaServis.RezervasyonKaydet(Rez(19, 0, 90));
        // 17:30 is refused for not starting on the hour.
        Assert.Equal("Bu saha yalnız tam saatte (ör. 18:00) başlayan rezervasyon kabul ediyor.", Hata(() => HaliSahaServis.RezervasyonKaydet(Rez(17, 30, 60))));
        // 20:00-21:00 overlaps 19:00-20:30 and is refused.
        Assert.Equal("Bu saha ve saat aralığında çakışan bir rezervasyon var.", Hata(() => HaliSahaServis.RezervasyonKaydet(Rez(20, 0, 60))));
        // The debt for 90 minutes is 1.5 × 600 = 900.
        Assert.Equal(new[] { ("Saha 1", "Ali Veli", 900m) }, HaliSahaServis.RezervasyonlarGun(Bugun).Select(r => (r.SahaAdi, r.MusteriAdi, r.Borc)));

        // SahaAboneKartForm: 4 hafta, her hafta bugünün gününde 19:00 (90 dk, seans 900); ilk hafta dolu olduğu için atlanır.
        int cari = Kayit.Cari("Yıldız FC");
        // HaftaninGunu turns .NET's Sunday-first DayOfWeek into Monday = 0: Monday 1 becomes 0,
        // Sunday 0 becomes 6. BitTarih 27 days ahead covers today and the next three weeks, four
        // dates in all.
        var abone = new SahaAbone
        {
            CariId = cari, CariUnvan = "Yıldız FC", BasTarih = Bugun, BitTarih = Bugun.AddDays(27), OdemeTipi = 1,
            Slotlar = { new SahaAboneSlot { SahaId = saha, SahaAdi = "Saha 1", HaftaninGunu = ((int)Bugun.DayOfWeek + 6) % 7, BasDakika = 19 * 60, SureDakika = 90, SeansUcreti = 900 } },
        };
        // A subscription without an account is refused.
        Assert.Equal("Cari seçiniz.", Hata(() => HaliSahaAboneServis.AboneKaydet(new SahaAbone { Slotlar = abone.Slotlar, BasTarih = Bugun, BitTarih = Bugun.AddDays(7) })));
        // Returns the subscription id, the number of bookings created and the dates skipped.
        var (aboneId, rezSayisi, atlanan) = HaliSahaAboneServis.AboneKaydet(abone);
        // Today's 19:00 slot clashes with the booking above, so 4 − 1 = 3 are created and today is
        // skipped.
        Assert.Equal((3, Bugun), (rezSayisi, atlanan.Single().Tarih));
        // The total is 3 × 900 = 2700, and exactly 3 bookings carry this subscription id.
        Assert.Equal((2700m, 3), (HaliSahaAboneServis.Getir(aboneId)!.ToplamTutar, HaliSahaServis.RezervasyonlarListele(KayitDurum.Aktif).Count(r => r.AboneId == aboneId)));

        // RezervasyonHesapForm "Hesabı Kapat": 1,5 saat × 600 satış fişine yazılır, rezervasyon kapanır.
        var rez = HaliSahaServis.RezervasyonGetir(rezId)!;
        // The net that comes back is 900, the 1.5 × 600 debt shown earlier, and the booking is
        // marked closed.
        HaliSahaServis.HesapKapat(rez, HaliSahaServis.SatirlarGetir(rezId), 1, 900, 0, 0, 0, out decimal net, out _);
        Assert.Equal((900m, RezervasyonDurum.Kapandi), (net, HaliSahaServis.RezervasyonGetir(rezId)!.Durum));

        // Saha Raporu (HaliSahaGunlukRaporForm, ajanda 08-24): 4 seans, biri kapandı; açık abonelik seansları borç olarak görünür.
        var ozet = HaliSahaServis.OzetGetir(Bugun, Bugun.AddDays(27));
        // 1 single booking plus 3 subscription sessions make 4; income is the closed 900, and the
        // open amount is 3 × 900 = 2700.
        Assert.Equal((4, 1, 3, 900m, 2700m), (ozet.RezervasyonSayisi, ozet.TamamlananSayisi, ozet.AcikSayisi, ozet.SahaGeliri, ozet.AcikTutar));
        // Filled minutes are 4 × 90 = 360.
        Assert.Equal(("Saha 1", 4, 360), (ozet.Sahalar.Single().SahaAdi, ozet.Sahalar.Single().RezSayisi, ozet.Sahalar.Single().DoluDakika));
    }
}
