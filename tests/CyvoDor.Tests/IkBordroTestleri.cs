/*
 * Tests the payroll services with a parameter set that is valid from 1 January 2025. Each test
 * first calls Kur. Kur opens a firm environment with an HR user, saves the parameters, and stores
 * a workplace id in _isyeri. The tests then add employees with Personel and pay items with Kalem,
 * run IkBordroServis.Hesapla for a month, and read one employee's row through Satir. Expected
 * amounts are worked out by hand in the comments. Dispose ends the session after every test.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Bordro: testin girdiği 2025 parametreleriyle (asgari ücret 30.000, SGK tavanı 225.000, SGK %14 + işsizlik %1,
/// işveren %20 + %2, damga ‰7,59, GV dilimleri 100.000 / 200.000 / 500.000 / 2.000.000 → %15 / 20 / 27 / 35 / 40)
/// ay hesabı, motorun kuralları, ay kapanışı ve kıdem / ihbar — Bordro ekranlarının çağırdığı servisler üzerinden.
/// Tutarlar elle hesaplanıp yorumda gösterilmiştir.
/// </summary>
public class IkBordroTestleri : IDisposable
{
    /// <summary>
    /// Kur sets this field, and Personel, Satir and every Hesapla call read it, so Kur must run
    /// first in each test.
    /// </summary>
    int _isyeri;

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards. Ending the session
    /// here means the next test's login starts from no user.
    /// </summary>
    public void Dispose() => Oturum.Bitir();
    /// <summary>
    /// Returns the message of whatever exception the action throws. If nothing is thrown, the test
    /// fails.
    /// </summary>
    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    /// <summary>Bordro Parametreleri kartında 01.01.2025 geçerli set.</summary>
    FirmaOrtami Kur()
    {
        // Creates a new firm and logs in as user IK, so that the HR services have a firm and a
        // user to work with.
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("IK", "1", true));
        // Percentages are stored as whole numbers (SGKISCI 14 means 14%), while DAMGAORAN 7.59 is
        // per mille. The five tax rates pair with four bracket limits, and GVORAN5 applies above
        // GVDILIM4.
        var p = new IkBordroParametre { Gecerlilik = new DateTime(2025, 1, 1), Aciklama = "2025" };
        foreach (var (k, v) in new[] { ("ASGARIUCRETBRUT", 30000m), ("SGKTAVAN", 225000m), ("SGKISCI", 14m), ("ISSIZLIKISCI", 1m),
                     ("SGKISVEREN", 20m), ("ISSIZLIKISVEREN", 2m), ("DAMGAORAN", 7.59m), ("KIDEMTAVAN", 50000m), ("GUNLUKSAAT", 7.5m),
                     ("GVDILIM1", 100000m), ("GVORAN1", 15m), ("GVDILIM2", 200000m), ("GVORAN2", 20m), ("GVDILIM3", 500000m), ("GVORAN3", 27m),
                     ("GVDILIM4", 2000000m), ("GVORAN4", 35m), ("GVORAN5", 40m) })
            p.D[k] = v;
        // Saved with a start date of 1 January 2025, so a lookup for any later date, such as June
        // 2025, finds this set.
        IkTanimServis.ParametreKaydet(p);
        _isyeri = IkServis.IsyeriKaydet(new IkIsyeri { Adi = "Merkez İşyeri" });
        return o;
    }

    /// <summary>
    /// The default start date is 1 January 2024, so the employee is active for every 2025 month
    /// used here. The default wage type is gross.
    /// </summary>
    int Personel(string ad, decimal ucret, int brutNet = IkUcretBrutNet.Brut, DateTime? giris = null) =>
        IkServis.PersonelKaydet(new IkPersonel { Adi = ad, Soyadi = "Test", IseGirisTarihi = giris ?? new DateTime(2024, 1, 1), IsyeriId = _isyeri,
            Ucret = ucret, UcretBrutNet = brutNet, SigortaTuru = 1 }, null);

    /// <summary>
    /// Defines a pay item with a fixed amount. The default calculation basis is gross; the union
    /// item in the first test overrides it to net.
    /// </summary>
    static int Kalem(string kod, int tur, int hesapSekli = IkEkHesapSekli.Brut) =>
        IkTanimServis.EkOdemeKaydet(new IkEkOdemeTanim { Kodu = kod, Adi = kod, Tur = tur, HesapSekli = hesapSekli, Hesaplama = IkEkHesaplama.Sabit });

    /// <summary>
    /// Looks up the month's header for _isyeri, then that employee's single row. Single throws if
    /// the employee has no row in that payroll.
    /// </summary>
    IkBordroSatir Satir(int yil, int ay, int per) =>
        IkBordroServis.Satirlar(IkBordroServis.Baslik(yil, ay, _isyeri)!.Id).Single(s => s.PersonelId == per);

    /// <summary>
    /// Reads the row's values by key, in the order the keys are given, so each expected array lines
    /// up with its key list.
    /// </summary>
    static decimal[] Degerler(IkBordroSatir s, params string[] anahtar) => anahtar.Select(k => s[k]).ToArray();

    [Fact]
    public void IkiPersonelinAyBordrosuElHesabiylaTutar()
    {
        Kur();
        // Ayşe's 40,000 is a net wage, so the engine must gross it up. Her expected values are
        // worked out below.
        int ali = Personel("Ali", 50000), ayse = Personel("Ayşe", 40000, IkUcretBrutNet.Net);
        int prim = Kalem("PRIM", IkEkKayitTurleri.EkOdeme), sendika = Kalem("SEND", IkEkKayitTurleri.Kesinti, IkEkHesapSekli.Net);
        // This prim belongs only to January 2025, which is why February has no prim. The union fee
        // below has no year or month and recurs every month.
        IkBordroServis.DonemKaydet(new IkPersonelKalem { Yil = 2025, Ay = 1, PersonelId = ali, EkOdemeId = prim, Tutar = 5000 });
        IkBordroServis.SabitKaydet(new IkPersonelKalem { PersonelId = ali, EkOdemeId = sendika, Tutar = 500 });
        IkBordroServis.IcraKaydet(new IkIcra { PersonelId = ali, DosyaNo = "2024/15", ToplamBorc = 15000, TebligTarihi = new DateTime(2024, 12, 20) });
        // A 6,000 advance in 2 instalments, deducted from January 2025 on: 3,000 per month.
        IkBordroServis.AvansKaydet(new IkAvans { PersonelId = ayse, Tarih = new DateTime(2025, 1, 10), Tutar = 6000, Taksit = 2, MahsupYil = 2025, MahsupAy = 1 });
        // IkBordroForm "Hesapla": puantaj yok → 30 gün.
        Assert.Contains(IkBordroServis.Hesapla(2025, 1, _isyeri), u => u.StartsWith("Bu dönem için puantaj kaydı yok"));
        // Ali: 50.000 + prim 5.000 = 55.000 brüt = SGK matrahı; SGK 7.700, işsizlik 550; GV matrahı 46.750 × %15 = 7.012,50 eksi
        // asgari ücret istisnası (30.000 × 0,85 = 25.500 × %15 = 3.825) = 3.187,50; DV 55.000 × ‰7,59 = 417,45 − 227,70 = 189,75;
        // net 43.372,75. Netten sendika 500 + icra %25 (10.843,19) → ele geçen 32.029,56; maliyet 55.000 + %22 = 67.100.
        var a = Satir(2025, 1, ali);
        Assert.Equal(new[] { 55000m, 55000m, 7700m, 550m, 46750m, 7012.50m, 3825m, 3187.50m, 189.75m, 43372.75m },
            Degerler(a, "TOPLAMBRUT", "SGKMATRAH", "SGKISCI", "ISSIZLIKISCI", "GVMATRAH", "GVHESAPLANAN", "GVISTISNA", "GV", "DV", "NET"));
        // KESINTITOPLAM 11,343.19 is the 500 union fee plus the 10,843.19 garnishment (43,372.75 ×
        // 0.25 = 10,843.1875, rounded). Employer costs are 55,000 × 20% = 11,000 and 55,000 × 2% =
        // 1,100.
        Assert.Equal(new[] { 10843.19m, 11343.19m, 32029.56m, 11000m, 1100m, 67100m }, Degerler(a, "ICRA", "KESINTITOPLAM", "ELEGECEN", "SGKISVEREN", "ISSIZLIKISVEREN", "MALIYET"));
        // Ayşe net 40.000: brüt B için B − %15 B − (0,85 B × %15 − 3.825) − (B × ‰7,59 − 227,70) = 40.000 → B = 50.282,27
        // (SGK 7.039,52, işsizlik 502,82, GV matrahı 42.739,93, GV 6.410,99 − 3.825 = 2.585,99, DV 381,64 − 227,70 = 153,94);
        // avansın ilk taksiti 3.000 mahsup → ele geçen 37.000.
        var y = Satir(2025, 1, ayse);
        Assert.Equal(new[] { 50282.27m, 7039.52m, 502.82m, 42739.93m, 2585.99m, 153.94m, 40000m, 3000m, 37000m },
            Degerler(y, "BRUTUCRET", "SGKISCI", "ISSIZLIKISCI", "GVMATRAH", "GV", "DV", "NET", "AVANS", "ELEGECEN"));
        // The item list for Ali includes the base wage as UCRET, and it also lists the net-side
        // deductions, union fee and garnishment, as items.
        Assert.Equal(new[] { ("UCRET", 50000m), ("PRIM", 5000m), ("SEND", 500m), ("ICRA", 10843.19m) },
            IkBordroServis.Kalemler(IkBordroServis.Baslik(2025, 1, _isyeri)!.Id, ali).Select(k => (k.Kodu, k.Tutar)));
        // Şubat: prim yok; icra kalan borçla (15.000 − 10.843,19), avans ikinci taksitle sınırlı.
        IkBordroServis.Hesapla(2025, 2, _isyeri);
        // In February, a quarter of Ali's net is well above the 4,156.81 left on the 15,000 debt,
        // so the debt caps the garnishment. Ayşe's advance gives only its second 3,000 instalment.
        Assert.Equal((4156.81m, 3000m), (Satir(2025, 2, ali)["ICRA"], Satir(2025, 2, ayse)["AVANS"]));
    }

    [Fact]
    public void BordrodanCikaninElleDuzeltmesiSilinirKalaninkiKorunur()
    {
        Kur();
        int ali = Personel("Ali", 40000), veli = Personel("Veli", 30000);
        // The first calculation creates the January header that the manual corrections attach to.
        IkBordroServis.Hesapla(2025, 1, _isyeri);
        int b = IkBordroServis.Baslik(2025, 1, _isyeri)!.Id;
        // IkBordroDetayForm: Ali'ye elle ücret (45.000), Veli'ye elle SGK günü.
        IkBordroServis.ElleKaydet(b, ali, new[] { new IkBordroElle { Tur = IkBordroElle.Ucret, Miktar = 45000 } });
        IkBordroServis.ElleKaydet(b, veli, new[] { new IkBordroElle { Tur = IkBordroElle.SgkGun, Miktar = 20 } });
        // Veli aralık sonunda çıkmış sayılır → ocak bordrosunda satırı kalmaz; yeniden hesapta yalnız onun düzeltmesi silinir.
        IkServis.IstenCikis(IkServis.PersonelGetir(veli)!, new DateTime(2024, 12, 31), "03", "İstifa");
        IkBordroServis.Hesapla(2025, 1, _isyeri);
        // Rows are still read under b, the header id taken before the recalculation, so Hesapla
        // keeps the same header.
        Assert.Equal(new[] { ali }, IkBordroServis.Satirlar(b).Select(s => s.PersonelId));
        Assert.Equal(new[] { (ali, IkBordroElle.Ucret, 45000m) }, IkBordroServis.ElleOku(b).Select(e => (e.PersonelId, e.Tur, e.Miktar)));
        // The manual wage of 45,000 replaces the card wage of 40,000 in the recalculated row.
        Assert.Equal(45000m, Satir(2025, 1, ali)["BRUTUCRET"]);
    }

    [Fact]
    public void GelirVergisiDilimleriVeAsgariUcretIstisnasiKumulatifIzlenir()
    {
        Kur();
        // Finds the 1 January set for a June date.
        var p = IkTanimServis.Parametre(new DateTime(2025, 6, 1))!;
        // 100.000 × %15 + 100.000 × %20 + 300.000 × %27 + 100.000 × %35 = 151.000; 2.100.000'da beşinci dilim %40.
        Assert.Equal((151000m, 681000m), (IkBordroMotor.Tarife(p, 600000), IkBordroMotor.Tarife(p, 2100000)));
        // IkNetBrutForm: brüt 50.000, önceki kümülatif 90.000 → matrah 42.500'ün 10.000'i %15, 32.500'ü %20 = 8.000;
        // istisna kendi kümülatifinde (90.000 + 25.500): 10.000 × %15 + 15.500 × %20 = 4.600 → GV 3.400.
        var s = IkBordroServis.Simule(new DateTime(2025, 6, 1), 50000, false, 1, 90000, 90000, 30, 0);
        Assert.Equal((8000m, 4600m, 3400m), (s["GVHESAPLANAN"], s["GVISTISNA"], s["GV"]));
        // Asgari ücretli hiç GV / DV ödemez; 15 günde istisna da yarıdır.
        var asgari = IkBordroServis.Simule(new DateTime(2025, 6, 1), 30000, false, 1, 0, 0, 30, 0);
        var yarim = IkBordroServis.Simule(new DateTime(2025, 6, 1), 30000, false, 1, 0, 0, 15, 0);
        // At minimum wage, the exemption equals the computed tax, and stamp tax of 30,000 × 7.59‰
        // = 227.70 is fully exempt. So net = 30,000 − 4,200 − 300 = 25,500, and 15 days halves it
        // to 12,750.
        Assert.Equal((0m, 0m, 25500m, 0m, 0m, 12750m), (asgari["GV"], asgari["DV"], asgari["NET"], yarim["GV"], yarim["DV"], yarim["NET"]));
    }

    [Fact]
    public void SgkMatrahiTabanaCekilirTavanAsanPrimSonrakiAyaDevreder()
    {
        Kur();
        // A 20,000 gross is below the 30,000 floor, so the SGK base rises to 30,000, and 30,000 ×
        // 14% = 4,200.
        var dusuk = IkBordroServis.Simule(new DateTime(2025, 1, 1), 20000, false, 1, 0, 0, 30, 0);
        Assert.Equal((30000m, 4200m), (dusuk["SGKMATRAH"], dusuk["SGKISCI"]));
        Assert.Contains("SGK matrahı asgari ücret tabanına yükseltildi.", dusuk.Uyarilar);
        // Ocak: 200.000 + prim 50.000 → tavan 225.000, aşan 25.000 (primden) devreder. Şubat: 200.000, devirle 225.000.
        int ali = Personel("Ali", 200000);
        IkBordroServis.DonemKaydet(new IkPersonelKalem { Yil = 2025, Ay = 1, PersonelId = ali, EkOdemeId = Kalem("PRIM", IkEkKayitTurleri.EkOdeme), Tutar = 50000 });
        IkBordroServis.Hesapla(2025, 1, _isyeri);
        IkBordroServis.Hesapla(2025, 2, _isyeri);
        var oca = Satir(2025, 1, ali);
        // The January tax base is 250,000 − 31,500 − 2,250 (1% unemployment on 225,000) = 216,250.
        // The 25,000 above the ceiling is recorded as a carry-over.
        Assert.Equal(new[] { 225000m, 31500m, 25000m, 216250m }, Degerler(oca, "SGKMATRAH", "SGKISCI", "SGKDEVIR0", "GVMATRAH"));
        Assert.Contains("SGK tavanı aşıldı", oca.Uyari);
        // Şubat GV: kümülatif 216.250 + 166.250 = 382.500 → 84.275 − 39.387,50 = 44.887,50; istisna 3.825.
        var sub = Satir(2025, 2, ali);
        // February uses the whole 25,000 carry-over, so SGKDEVIR0 drops to 0. The tax base is
        // 200,000 − 31,500 − 2,250 = 166,250, and the tax is 44,887.50 − 3,825 exemption =
        // 41,062.50.
        Assert.Equal(new[] { 225000m, 25000m, 0m, 382500m, 41062.50m }, Degerler(sub, "SGKMATRAH", "SGKDEVIRKULLANILAN", "SGKDEVIR0", "KUMGVMATRAH", "GV"));
    }

    [Fact]
    public void OnayliBordronunMuhasebeFisiHesaplarAcilincaDengeliKesilir()
    {
        var o = Kur();
        Personel("Ali", 40000);
        IkBordroServis.Hesapla(2025, 1, _isyeri);
        var b = IkBordroServis.Baslik(2025, 1, _isyeri)!;
        // Before approval, cutting the accounting slip is refused.
        Assert.StartsWith("Muhasebe fişi yalnız ONAYLI", Hata(() => IkBordroMuhasebe.FisKes(b, 0, new DateTime(2025, 1, 31), "Ocak", "01/2025")));
        IkBordroServis.OnayDegistir(b, true);
        // The header is read again so that the object passed on carries the approved state.
        b = IkBordroServis.Baslik(2025, 1, _isyeri)!;
        // Once approved, the slip still fails while account 770 is missing, and the message names
        // that account.
        Assert.Contains("770", Hata(() => IkBordroMuhasebe.FisKes(b, 0, new DateTime(2025, 1, 31), "Ocak", "01/2025")));
        foreach (var kod in new[] { "770", "335", "360", "361" })
            o.Ekle("INSERT INTO MUH_HESAP (FIRMAID, KODU, ACIKLAMA, SIL) VALUES (@F, @K, @K, 0)", ("@F", o.FirmaId), ("@K", kod));
        // With accounts 770, 335, 360 and 361 in place, the slip is cut.
        var (fisId, _) = IkBordroMuhasebe.FisKes(b, 0, new DateTime(2025, 1, 31), "Ocak", "01/2025");
        // Gider 40.000 brüt + işveren SGK %22 = 48.800 borç; alacak: ele geçen + GV + DV + SGK primleri, aynı toplam.
        var t = SpHelper.SorguTablo(o.Dize, "SELECT SUM(BORC) B, SUM(ALACAK) A FROM MUH_HESAPISL WHERE FISID=@F", ("@F", fisId)).Rows[0];
        // 40,000 + 40,000 × 22% = 48,800 on each side, so the slip balances.
        Assert.Equal((48800m, 48800m), (Convert.ToDecimal(t["B"]), Convert.ToDecimal(t["A"])));
        // MevcutFis finds the slip just cut for this header.
        Assert.Equal(fisId, IkBordroMuhasebe.MevcutFis(b)!.Value.FisId);
    }

    [Fact]
    public void OnaylananAyKapanirYalnizOnayGeriYetkisiAcar()
    {
        var o = Kur();
        int ali = Personel("Ali", 40000);
        int prim = Kalem("PRIM", IkEkKayitTurleri.EkOdeme);
        IkBordroServis.Hesapla(2025, 1, _isyeri);
        // Creates a user without the flag used for the HR user, then sets the given permission
        // columns with a direct UPDATE. Each later user gets one more permission than the one
        // before.
        int Kullanici(string kod, string bitler)
        {
            int id = o.KullaniciEkle(kod, "1", false);
            SpHelper.SorguCalistir(o.Dize, $"UPDATE NOVAUSER SET {bitler} WHERE NOVAUSERID=@U", ("@U", id));
            return id;
        }
        int ucretci = Kullanici("UCRET", "IKUCRETGOR=1");
        int onayci = Kullanici("ONAY", "IKUCRETGOR=1, IKBORDROONAY=1");
        int sef = Kullanici("SEF", "IKUCRETGOR=1, IKBORDROONAY=1, IKONAYGERI=1, IKDONEMGERI=1");
        IkBordroBaslik Bordro() => IkBordroServis.Baslik(2025, 1, _isyeri)!;
        // The user with only wage view rights cannot approve.
        o.OturumAc(ucretci, false);
        Assert.StartsWith("Bordro onay yetkiniz yok", Hata(() => IkBordroServis.OnayDegistir(Bordro(), true)));
        o.OturumAc(onayci, false);
        IkBordroServis.OnayDegistir(Bordro(), true);
        // Approval closes January for this workplace and leaves February open.
        Assert.True(Bordro().Onayli && IkDonemServis.Kapali(2025, 1, _isyeri) && !IkDonemServis.Kapali(2025, 2, _isyeri));
        // In a closed month, recalculation, period items and period saving are all refused.
        // Removing approval also needs a permission this user lacks.
        Assert.StartsWith("Bu bordro onaylı", Hata(() => IkBordroServis.Hesapla(2025, 1, _isyeri)));
        Assert.Equal("01/2025 bordrosu onaylı — bu döneme kalem eklenemez / değiştirilemez.",
            Hata(() => IkBordroServis.DonemKaydet(new IkPersonelKalem { Yil = 2025, Ay = 1, PersonelId = ali, EkOdemeId = prim, Tutar = 100 })));
        Assert.Contains("KAPANMIŞ bir dönem", Hata(() => IkDonemServis.Kaydet(2025, 1, _isyeri)));
        Assert.StartsWith("Onaylı bordronun onayını kaldırma yetkiniz yok", Hata(() => IkBordroServis.OnayDegistir(Bordro(), false)));
        IkBordroServis.Hesapla(2025, 2, _isyeri);                                    // sonraki ay açık
        o.OturumAc(sef, false);
        // With IKDONEMGERI, the closed-month explanation is null for this user, so the month
        // counts as enterable.
        Assert.Null(IkDonemServis.KapaliAciklama(2025, 1, _isyeri));                 // "Dönem Geri" kapalı aya girer
        IkBordroServis.OnayDegistir(Bordro(), false);
        // Removing approval also reopens the period, so January can be calculated again.
        Assert.False(Bordro().Onayli || IkDonemServis.Kapali(2025, 1, _isyeri));
        IkBordroServis.Hesapla(2025, 1, _isyeri);
    }

    [Fact]
    public void CikanPersonelinKidemIhbarVeIzinUcretiHesaplanirBordroyaIslenir()
    {
        Kur();
        // The start date of 1 January 2022 gives over three years of service, up to the exit on 31
        // January 2025.
        int ali = Personel("Ali", 55000, giris: new DateTime(2022, 1, 1));
        // The fixed 3,000 YOL item becomes GiydirmeEk, which lifts the severance wage to 58,000
        // before the 50,000 ceiling applies.
        IkBordroServis.SabitKaydet(new IkPersonelKalem { PersonelId = ali, EkOdemeId = Kalem("YOL", IkEkKayitTurleri.EkOdeme), Tutar = 3000 });
        IkIzinServis.HakedisEkle(ali, new DateTime(2024, 12, 31), 5, 2, "Açılış devri");
        var cikis = new DateTime(2025, 1, 31);
        // Exit code 04 gives both severance and notice pay. Code 03 below gives neither.
        IkServis.IstenCikis(IkServis.PersonelGetir(ali)!, cikis, "04", "Fesih");
        // IkTazminatKartForm: 01.01.2022–31.01.2025 = 1.127 gün; giydirilmiş 58.000 ama kıdem esası tavan 50.000 →
        // 50.000 × 1.127 / 365 = 154.383,56; ihbar 8 hafta: 58.000 / 30 × 56 = 108.266,67; 5 gün izin 55.000 / 30 × 5 = 9.166,67.
        var t = IkTazminatServis.Oner(ali, cikis, "04");
        // The day count includes both ends: 365 + 365 + 366 + 31 = 1,127.
        Assert.Equal((1127, 55000m, 3000m, 50000m, 154383.56m), (t.KidemGun, t.CiplakBrut, t.GiydirmeEk, t.KidemEsas, t.KidemTutar));
        Assert.Equal((8m, 108266.67m, 5m, 9166.67m), (t.IhbarHafta, t.IhbarTutar, t.IzinGun, t.IzinTutar));
        var istifa = IkTazminatServis.Oner(ali, cikis, "03");                        // istifa: kıdem ve ihbar yok
        // After a resignation, only the 9,166.67 leave pay remains.
        Assert.Equal((0m, 0m, 9166.67m), (istifa.KidemTutar, istifa.IhbarTutar, istifa.Toplam));
        // Kaydet, kalemleri çıkış ayının dönem ek ödemesi olarak yazar; tanımı olmayan kod reddedilir.
        Assert.StartsWith("Ek Ödeme tanımlarında “KIDEM” yok", Hata(() => IkTazminatServis.Kaydet(t)));
        // Defines the three item codes taken from the service's constants, so that Kaydet can find
        // them.
        foreach (var kod in new[] { IkTazminatServis.KodKidem, IkTazminatServis.KodIhbar, IkTazminatServis.KodIzin }) Kalem(kod, IkEkKayitTurleri.EkOdeme);
        IkTazminatServis.Kaydet(t);
        // The saved amounts appear as January period items for this code order.
        Assert.Equal(new[] { ("IHBAR", 108266.67m), ("KIDEM", 154383.56m), ("YIZINUCR", 9166.67m) },
            IkBordroServis.DonemKalemleri(2025, 1).Select(k => (k.KalemKodu, k.Tutar)));
        // The total is 154,383.56 + 108,266.67 + 9,166.67 = 271,816.90.
        Assert.Equal(271816.90m, IkTazminatServis.Liste(2025).Single().Toplam);
    }
}
