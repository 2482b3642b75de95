/*
 * Tests the HR services: employee cards and exits, leave requests and balances, shift plans,
 * attendance-device readings, monthly timesheets and turning a candidate into an employee. Kur
 * opens a firm with an HR user and creates one workplace and one department, whose ids are stored
 * in _isyeri and _dep. The tests then build employees, leave types, shifts and readings through
 * the same service calls the forms make, and check the results. Pzt anchors the day offsets to a
 * fixed week, so weekday rules do not depend on the run date. Dispose ends the session after each
 * test.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// İnsan Kaynakları: sicil kartı ve işten çıkış, izin talebi / onayı / bakiyesi, vardiya planı, PDKS hareketleri ve
/// günlük özeti, aylık puantaj, adaydan sicile — İK ekranlarının (Forms/Ik*) çağırdığı servisler üzerinden.
/// </summary>
public class IkTestleri : IDisposable
{
    /// <summary>
    /// Kur sets both fields; the employee helper and the timesheet calls read them.
    /// </summary>
    int _isyeri, _dep;
    /// <summary>
    /// Pzt.AddDays(5) is the Saturday and Pzt.AddDays(6) the Sunday of that week.
    /// </summary>
    static readonly DateTime Pzt = new(2025, 3, 3);   // Pazartesi

    public void Dispose() => Oturum.Bitir();
    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    FirmaOrtami Kur()
    {
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("IK", "1", true));
        _isyeri = IkServis.IsyeriKaydet(new IkIsyeri { Adi = "Merkez İşyeri", SgkSicilNo = "1234567" });
        _dep = IkServis.DepartmanKaydet(new IkDepartman { Kodu = "SAT", Adi = "Satış" });
        return o;
    }

    /// <summary>IkPersonelKartForm.Kaydet'in doldurduğu kart (yeni kayıt: ücret geçerliliği işe giriş tarihi).</summary>
    int Personel(string ad, DateTime giris, string tc = "", decimal ucret = 0, string iban = "") =>
        IkServis.PersonelKaydet(new IkPersonel
        {
            Adi = ad, Soyadi = "Yılmaz", Tckn = tc, IseGirisTarihi = giris, DogumTarihi = new DateTime(1990, 5, 5), SigortaTuru = 1,
            IsyeriId = _isyeri, IsyeriAdi = "Merkez İşyeri", DepartmanId = _dep, DepartmanAdi = "Satış", Ucret = ucret, Iban = iban,
        }, null);

    /// <summary>
    /// Defines a day-based work code with factor 1. Its type number tur decides how the timesheet
    /// uses it.
    /// </summary>
    static int Mesai(string kod, int tur, bool ucretli = true) =>
        IkTanimServis.MesaiKaydet(new IkMesaiTanim { Kodu = kod, Adi = kod, Tur = tur, Birim = MesaiBirim.Gun, Katsayi = 1, Ucretli = ucretli });

    /// <summary>
    /// Turns hours into times of day. An end time below the start, as with 22 → 6, makes a shift
    /// that runs past midnight.
    /// </summary>
    static int Vardiya(string kod, int bas, int bit, int mola) =>
        IkVardiyaServis.VardiyaKaydet(new IkVardiya { Kodu = kod, Adi = kod, Baslangic = TimeSpan.FromHours(bas), Bitis = TimeSpan.FromHours(bit), MolaDk = mola });

    /// <summary>IkIzinForm.Kaydet + IkIzinListForm'da iki onay (yönetici, İK).</summary>
    static int OnayliIzin(int per, int tur, DateTime bas, DateTime bit, decimal gun)
    {
        // Starts as a pending request that needs two approvals.
        int id = IkIzinServis.IzinKaydet(new IkIzin { PersonelId = per, IzinTuruId = tur, Baslangic = bas, Bitis = bit, Gun = gun });
        // The same call is made twice; each call moves the request one stage on. The request is
        // read again before each call so the second call sees the first approval.
        IkIzinServis.Onayla(IkIzinServis.IzinGetir(id));
        IkIzinServis.Onayla(IkIzinServis.IzinGetir(id));
        return id;
    }

    [Fact]
    public void IkiPersonelIseAlinirBiriIstenCikarBosAdReddedilir()
    {
        Kur();
        var giris = new DateTime(2024, 3, 1);
        // The IBAN is given in lowercase with spaces. The card reads it back in uppercase without
        // spaces.
        int ali = Personel("Ali", giris, "10000000146", 40000, "tr33 0006 1005 1978 6457 8413 26");
        Personel("Ayşe", giris.AddMonths(1), "20000000210");
        // Registry numbers are given as 1 and 2 in the order the employees were created.
        Assert.Equal(new[] { ("Ali Yılmaz", "1", "Satış", "Merkez İşyeri"), ("Ayşe Yılmaz", "2", "Satış", "Merkez İşyeri") },
            IkServis.Personeller(KayitDurum.Aktif).Select(p => (p.AdSoyad, p.SicilNo, p.DepartmanAdi, p.IsyeriAdi)));
        var kart = IkServis.PersonelGetir(ali)!;
        Assert.Equal(("TR330006100519786457841326", 40000m), (kart.Iban, kart.Ucret));
        // Tarihçe: işe giriş hareketi ve ilk ücret hareketi, ikisi de giriş tarihli.
        Assert.Equal(new[] { (3, giris, (decimal?)40000m), (1, giris, null) }, IkServis.Hareketler(ali).Select(h => (h.Tip, h.Tarih, h.Ucret)));
        // IkIstenCikisForm: çıkış tarihi girişten önce olamaz; olunca kayıt Pasif listeye geçer, çıkış hareketi yazılır.
        Assert.Equal("Çıkış tarihi işe giriş tarihinden önce olamaz.", Hata(() => IkServis.IstenCikis(kart, giris.AddDays(-1), "04", "")));
        IkServis.IstenCikis(kart, new DateTime(2025, 1, 31), "04", "Fesih");
        Assert.Equal(new[] { "Ayşe Yılmaz" }, IkServis.Personeller(KayitDurum.Aktif).Select(p => p.AdSoyad));
        Assert.Equal(new DateTime(2025, 1, 31), IkServis.Personeller(KayitDurum.Pasif).Single().CikisTarihi);
        Assert.Equal((new DateTime(2025, 1, 31), "Fesih"), IkServis.Hareketler(ali, new[] { IkSabit.HareketCikis }).Select(h => (h.Tarih, h.Aciklama)).Single());
        // Boş ad reddedilir; ayrılanın sicil no ve TC'si yeni kartta yine çakışır.
        Assert.Equal("Adı ve soyadı boş olamaz.", Hata(() => Personel(" ", giris)));
        // Registry number 1 still belongs to Ali after he left, so it clashes.
        Assert.Equal("1 sicil numarası başka bir personelde kullanılıyor.",
            Hata(() => IkServis.PersonelKaydet(new IkPersonel { SicilNo = "1", Adi = "Veli", Soyadi = "Can", IseGirisTarihi = giris }, null)));
        Assert.Equal("Ali Yılmaz (işten ayrılmış)", IkServis.TcknCakisma("10000000146", 0));
    }

    [Fact]
    public void IzinTalebiIkiOnaydanGecerBakiyedenDusulur()
    {
        var o = Kur();
        // The start date is two years and three days before today, so two full years of service
        // have passed whatever day the test runs.
        int ali = Personel("Ali", DateTime.Today.AddYears(-2).AddDays(-3));
        int yillik = IkIzinServis.TurKaydet(new IkIzinTuru { Kodu = "yi", Adi = "Yıllık İzin", YillikIzin = true });
        // Two yearly entitlements of 14 days each make the 28 days of Hak below.
        Assert.Equal(2, IkIzinServis.HakedisleriYaz());   // iki kıdem yılı, yılda 14 gün
        Assert.Equal(0, IkIzinServis.HakedisleriYaz());   // yazılan yıl tekrar yazılmaz
        // IkIzinForm.Hesapla: Pazartesi–Pazar, pazar sayılmaz; işbaşı ertesi pazartesi.
        var (gun, donus) = IkIzinServis.GunHesapla(ali, Pzt, Pzt.AddDays(6), IkIzinServis.Turler().Single());
        // Monday to Sunday is 7 days; without the Sunday, 6 remain, and work resumes the following
        // Monday.
        Assert.Equal((6m, Pzt.AddDays(7)), (gun, donus));
        int id = IkIzinServis.IzinKaydet(new IkIzin { PersonelId = ali, IzinTuruId = yillik, Baslangic = Pzt, Bitis = Pzt.AddDays(6), Gun = gun, IsBasi = donus });
        var b = IkIzinServis.Bakiye(ali)!;
        // Before approval, the 6 days count as pending, not used.
        Assert.Equal((28m, 0m, 6m), (b.Hak, b.Kullanilan, b.Bekleyen));
        Assert.StartsWith("Yıllık İzin 03.03.2025 - 09.03.2025", IkIzinServis.Cakisma(new IkIzin { PersonelId = ali, Baslangic = Pzt.AddDays(2), Bitis = Pzt.AddDays(8) }));
        // İzin iki ucu da kapsar: yalnız son günü paylaşan talep de çakışır, ertesi günden başlayan çakışmaz.
        Assert.NotNull(IkIzinServis.Cakisma(new IkIzin { PersonelId = ali, Baslangic = Pzt.AddDays(6), Bitis = Pzt.AddDays(8) }));
        Assert.Null(IkIzinServis.Cakisma(new IkIzin { PersonelId = ali, Baslangic = Pzt.AddDays(7), Bitis = Pzt.AddDays(8) }));
        IkIzinServis.Onayla(IkIzinServis.IzinGetir(id));                                 // yönetici onayı
        IkIzinServis.Onayla(IkIzinServis.IzinGetir(id));                                 // İK onayı
        b = IkIzinServis.Bakiye(ali)!;
        // After both approvals, the balance left is 28 − 6 = 22.
        Assert.Equal((IkIzinDurum.Onaylandi, 6m, 0m, 22m), (IkIzinServis.IzinGetir(id).Durum, b.Kullanilan, b.Bekleyen, b.Kalan));
        Assert.Equal("Bu izin “Onaylandı” — onay beklemiyor.", Hata(() => IkIzinServis.Onayla(IkIzinServis.IzinGetir(id))));
        Assert.Equal("Onaylanmış izin silinemez — önce iptal edin.", Hata(() => IkIzinServis.IzinSil(IkIzinServis.IzinGetir(id))));
        Assert.Equal("Bitiş, başlangıçtan önce olamaz.",
            Hata(() => IkIzinServis.IzinKaydet(new IkIzin { PersonelId = ali, IzinTuruId = yillik, Baslangic = Pzt, Bitis = Pzt.AddDays(-1) })));
        // İK onayı yetkisi olup yönetici yetkisi olmayan kullanıcı ilk aşamayı geçemez.
        int ikci = o.KullaniciEkle("IKCI", "1", false);
        SpHelper.SorguCalistir(o.Dize, "UPDATE NOVAUSER SET IKIZINONAY=1 WHERE NOVAUSERID=@U", ("@U", ikci));
        // The request is made by the HR user, before the session switches.
        int yeni = IkIzinServis.IzinKaydet(new IkIzin { PersonelId = ali, IzinTuruId = yillik, Baslangic = Pzt.AddDays(14), Bitis = Pzt.AddDays(15), Gun = 2 });
        o.OturumAc(ikci, false);
        Assert.StartsWith("Yönetici onayı yetkiniz yok", Hata(() => IkIzinServis.Onayla(IkIzinServis.IzinGetir(yeni))));
    }

    [Fact]
    public void HaftalikVardiyaPlaniKaydedilirIzinGunleriPlandanSayilir()
    {
        Kur();
        int ali = Personel("Ali", new DateTime(2024, 1, 1));
        // "sab" is stored as SAB, and "Sab" still clashes, so the code check ignores case.
        int sab = Vardiya("sab", 8, 17, 60), gce = Vardiya("GCE", 22, 6, 30);
        Assert.Equal("“SAB” kodu zaten kullanılıyor.", Hata(() => Vardiya("Sab", 9, 18, 0)));
        // IkVardiyaPlanForm: Pzt–Per sabah, Cuma gece, Cumartesi hafta tatili (H), Pazar sabah; Kaydet değişen hücreleri yazar.
        var plan = new Dictionary<(int, DateTime), IkPlanHucre?>();
        for (int i = 0; i < 7; i++) plan[(ali, Pzt.AddDays(i))] = i == 5 ? new IkPlanHucre(1, 0) : new IkPlanHucre(0, i == 4 ? gce : sab);
        // PlanKaydet returns the number of cells written: here 7.
        Assert.Equal(7, IkVardiyaServis.PlanKaydet(plan));
        Assert.Equal(1, IkVardiyaServis.PlanKaydet(new Dictionary<(int, DateTime), IkPlanHucre?> { [(ali, Pzt.AddDays(3))] = null }));   // Del: hücre temizlenir
        var okunan = IkVardiyaServis.Plan(Pzt, Pzt.AddDays(6));
        // Index 3, the cleared Thursday, is skipped; the Saturday holiday cell has shift id 0.
        Assert.Equal(new[] { sab, sab, sab, gce, 0, sab }, Enumerable.Range(0, 7).Where(i => i != 3).Select(i => okunan[(ali, Pzt.AddDays(i))].VardiyaId));
        Assert.False(okunan.ContainsKey((ali, Pzt.AddDays(3))));
        // İzin günü plandan (pazar kuralından değil): Pzt–Cmt'de cumartesi hafta tatili → 5 gün; pazar iş günü → işbaşı pazar.
        Assert.Equal((5m, Pzt.AddDays(6)), IkIzinServis.GunHesapla(ali, Pzt, Pzt.AddDays(5), new IkIzinTuru()));
    }

    [Fact]
    public void PdksHareketleriAktarilirGunlukOzeteToplanir()
    {
        Kur();
        int ali = Personel("Ali", new DateTime(2024, 1, 1)), ayse = Personel("Ayşe", new DateTime(2024, 1, 1));
        int sab = Vardiya("SAB", 8, 17, 60), gce = Vardiya("GCE", 22, 6, 30);
        IkVardiyaServis.PlanKaydet(new Dictionary<(int, DateTime), IkPlanHucre?>
        {
            [(ali, Pzt)] = new IkPlanHucre(0, sab), [(ali, Pzt.AddDays(1))] = new IkPlanHucre(0, sab),
            [(ali, Pzt.AddDays(2))] = new IkPlanHucre(0, sab), [(ayse, Pzt)] = new IkPlanHucre(0, gce),
        });
        // IkPdksAktarForm.Aktar: geçerli satırlar (personel, zaman, yön); aynı kişinin aynı dakikadaki ikinci okuması atlanır.
        var (eklenen, atlanan) = IkPuantajServis.TopluEkle(new[]
        {
            (ali, Pzt.AddHours(8.1), 1), (ali, Pzt.AddHours(8.1).AddSeconds(20), 1), (ali, Pzt.AddHours(18.5), 2),
            (ali, Pzt.AddDays(1).AddHours(7.9), 1),
            (ayse, Pzt.AddHours(21.5), 1), (ayse, Pzt.AddDays(1).AddHours(6.25), 2),
        }, "pdks.xlsx");
        Assert.Equal((5, 1), (eklenen, atlanan));
        // Covers 3 days for 2 employees, so there are 6 summaries, including days with no plan or
        // no reading.
        var ozet = IkPuantajServis.GunlukOzet(Pzt, Pzt.AddDays(2), _isyeri, 0).ToDictionary(g => (g.PersonelId, g.Tarih));
        Assert.Equal(6, ozet.Count);
        // Ali pazartesi: 08:06–18:30, 60 dk mola → 564 dk; 6 dk geç; 8 saatlik vardiyanın 84 dk fazlası.
        var g1 = ozet[(ali, Pzt)];
        // 08:06 to 18:30 is 624 minutes; minus the 60-minute break, that is 564. The shift is 9
        // hours − 60 minutes = 480, so the excess is 84.
        Assert.Equal(("SAB", 564, 6, 0, 84, "Geç kaldı"), (g1.VardiyaKodu, g1.CalismaDk, g1.GecKalmaDk, g1.ErkenCikisDk, g1.FazlaDk, g1.Durum));
        // Tuesday has only the 07:54 entry.
        Assert.Equal("Eksik kayıt (tek hareket)", ozet[(ali, Pzt.AddDays(1))].Durum);
        // Wednesday is planned but has no readings at all.
        Assert.Equal("Gelmedi", ozet[(ali, Pzt.AddDays(2))].Durum);
        // Ayşe gece vardiyası: 21:30 → ertesi sabah 06:15; sabah çıkışı ertesi günün girişi sayılmaz.
        var g2 = ozet[(ayse, Pzt)];
        // 21:30 to 06:15 is 525 minutes; minus the 30-minute break, that is 495. The shift is 480
        // − 30 = 450, so the excess is 45. She arrived before 22:00, so she was not late.
        Assert.Equal((495, 0, 0, 45, "Tamam"), (g2.CalismaDk, g2.GecKalmaDk, g2.ErkenCikisDk, g2.FazlaDk, g2.Durum));
        // Tuesday shows no movements, because the 06:15 exit belongs to Monday's night shift.
        Assert.Equal((0, "Plan / kayıt yok"), (ozet[(ayse, Pzt.AddDays(1))].HareketSayisi, ozet[(ayse, Pzt.AddDays(1))].Durum));
    }

    [Fact]
    public void AylikPuantajIzinVePdksdenOlusurKilitlenir()
    {
        Kur();
        int ali = Personel("Ali", new DateTime(2024, 1, 1)), ayse = Personel("Ayşe", new DateTime(2024, 1, 1));
        // Defines day codes with types 5, 6, 8 and 10. Only UCRETSIZ is unpaid.
        Mesai("NORMAL", 5); Mesai("HT", 6); Mesai("YIZIN", 8); Mesai("UCRETSIZ", 10, false);
        int yi = IkIzinServis.TurKaydet(new IkIzinTuru { Kodu = "YI", Adi = "Yıllık İzin", YillikIzin = true });
        // The unpaid leave carries SGK missing-day code 21, which the summary reports below.
        int uz = IkIzinServis.TurKaydet(new IkIzinTuru { Kodu = "UZ", Adi = "Ücretsiz İzin", Ucretli = false, SgkEksikGunKodu = "21" });
        // Ali gets 3 annual-leave days from Monday to Wednesday, and 2 unpaid days on the next
        // Monday and Tuesday.
        OnayliIzin(ali, yi, Pzt, Pzt.AddDays(2), 3);
        OnayliIzin(ali, uz, Pzt.AddDays(7), Pzt.AddDays(8), 2);
        // Ayşe'nin mart ayı PDKS okumaları: pazarlar ve 14 Mart hariç her gün.
        var okumalar = Enumerable.Range(0, 31).Select(i => new DateTime(2025, 3, 1).AddDays(i))
            .Where(d => d.DayOfWeek != DayOfWeek.Sunday && d.Day != 14).Select(d => (ayse, d.AddHours(8), 1)).ToList();
        IkPuantajServis.TopluEkle(okumalar, "mart.xlsx");
        // IkPuantajForm: Yükle → Hesapla (PDKS'den devamsızlık) → Kaydet.
        var v = IkPuantajServis.Yukle(2025, 3, _isyeri);
        // Fills the days from approved leave and the readings. With pdksDevamsiz set, a weekday
        // without a reading is marked absent.
        IkPuantajServis.Hesapla(v, elleriEz: false, pdksDevamsiz: true, pdksFazlaMesai: false);
        // The 12th is set by hand to unpaid with code 21. Because elleriEz is false, the second
        // Hesapla keeps this cell.
        v.Gun[(ayse, new DateTime(2025, 3, 12))] = new IkPuantajHucre("UCRETSIZ", "21", true);       // elle basılan hücre
        IkPuantajServis.Hesapla(v, elleriEz: false, pdksDevamsiz: true, pdksFazlaMesai: false);
        IkPuantajServis.Kaydet(v);
        var okunan = IkPuantajServis.Yukle(2025, 3, _isyeri);
        var kodlar = IkPuantajServis.Kodlar();
        var a = IkPuantajServis.Ozet(okunan, okunan.Personel.Single(p => p.Id == ali), kodlar);
        // Ali has 21 + 5 + 3 + 2 = 31 days.
        Assert.Equal(new Dictionary<string, decimal> { ["NORMAL"] = 21, ["HT"] = 5, ["YIZIN"] = 3, ["UCRETSIZ"] = 2 }, a.Gunler);
        // SgkGun of 28 is 30 − 2, so SGK days count from 30 even in a 31-day month.
        Assert.Equal((2m, "21", 28m), (a.EksikGun, a.EksikGunKodu, a.SgkGun));
        var y = IkPuantajServis.Ozet(okunan, okunan.Personel.Single(p => p.Id == ayse), kodlar);
        // Ayşe has 25 readings minus the hand-set 12th, which gives 24 normal days. With 5
        // holidays, the 14th as absent and the 12th as unpaid, that makes 31.
        Assert.Equal(new Dictionary<string, decimal> { ["NORMAL"] = 24, ["HT"] = 5, ["DEVAMSIZ"] = 1, ["UCRETSIZ"] = 1 }, y.Gunler);
        Assert.Equal((2m, "12", 28m), (y.EksikGun, y.EksikGunKodu, y.SgkGun));   // iki ayrı eksik gün kodu → 12
        // Once the timesheet is locked, it can no longer be saved.
        IkPuantajServis.KilitDegistir(okunan, true);
        Assert.Equal("Bu puantaj kilitli — önce kilidi açın.", Hata(() => IkPuantajServis.Kaydet(okunan)));
    }

    [Fact]
    public void AdaySicileAktarilirBirDahaAktarilamaz()
    {
        Kur();
        // A name of only spaces is rejected.
        Assert.Equal("Adı boş olamaz.", Hata(() => IkAdayServis.Kaydet(new IkAday { Adi = "  " })));
        var aday = new IkAday { Adi = "Mehmet", Soyadi = "Demir", Tckn = "10000000146", Tel = "5550001122", DepartmanId = _dep, DepartmanAdi = "Satış", Durum = 2 };
        aday.Id = IkAdayServis.Kaydet(aday);
        // IkAdayForm "Sicil Kartı Oluştur": aday bilgileriyle kart açılır, aday "İşe Alındı" olur.
        int pid = IkAdayServis.PersoneleDonustur(aday, new DateTime(2025, 4, 1));
        var p = IkServis.PersonelGetir(pid)!;
        Assert.Equal(("Mehmet Demir", "10000000146", "5550001122", "Satış", (DateTime?)new DateTime(2025, 4, 1)),
            (p.AdSoyad, p.Tckn, p.CepTel, p.DepartmanAdi, p.IseGirisTarihi));
        var kayit = IkAdayServis.Adaylar(KayitDurum.Aktif, null, null, null).Single();
        Assert.Equal(("İşe Alındı", pid), (kayit.DurumAdi, kayit.PersonelId));
        // The conversion writes exactly one hiring movement.
        Assert.Single(IkServis.Hareketler(pid, new[] { IkSabit.HareketGiris }));
        // The re-read record carries PersonelId, so a second conversion is refused.
        Assert.Equal("Bu adaydan zaten sicil kartı oluşturulmuş.", Hata(() => IkAdayServis.PersoneleDonustur(kayit, DateTime.Today)));
        var ikinci = new IkAday { Adi = "Mehmet", Tckn = "10000000146" };
        ikinci.Id = IkAdayServis.Kaydet(ikinci);
        // A different candidate with the same TC number is refused, because an employee with that
        // number exists.
        Assert.Equal("Bu TC ile kayıtlı sicil var: Mehmet Demir", Hata(() => IkAdayServis.PersoneleDonustur(ikinci, DateTime.Today)));
        // After both refusals, there is still only one employee.
        Assert.Single(IkServis.Personeller());
    }
}
