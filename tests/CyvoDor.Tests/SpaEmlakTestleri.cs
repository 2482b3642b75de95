/*
 * Tests cover a spa sale from booking to payment, receipt data and commission, a flat sold in
 * instalments and another rented, real-estate type cards, and a construction contract whose
 * progress is computed from its sections and work items. Most steps call the services the screens
 * use; the receipt data source is reached by looking up a static method of SpaFisYazdir by name,
 * and the project-type card has its private combo boxes set through reflection, so renaming those
 * members breaks the tests. Each test has its own environment and logged-in user, ended in
 * Dispose.
 */
using System.Reflection;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;
using ElmeMex.Masaustu.InsaatProje;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Spa satışı (SpaAjandaForm, SpaOdemeForm, SpaFisYazdir, prim raporları), emlak satış ve kira sözleşmeleri
/// (EmlakSatisKartForm, EmlakKiraKartForm) ve inşaat proje sözleşmesi (ProjeSozlesmeForms) — ekranların çağırdığı servisler üzerinden.
/// </summary>
public class SpaEmlakTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    /// <summary>
    /// Returns the thrown message so refusals are compared as exact text.
    /// </summary>
    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;
    static readonly DateTime Bugun = DateTime.Today;

    [Fact]
    public void SpaRandevusuOdenirFisiBasilirGorevliPrimiHesaplanir()
    {
        var o = new FirmaOrtami(250);
        o.OturumAc(o.KullaniciEkle("SPA1", "1", true));
        int mekan = SpaServis.MekanKaydet(new SpaMekan { Adi = "Hamam", DepoId = o.DepoId, Kapasite = 4 });
        // The two commission rates, 10 here and 5 for Can, produce the commission figures asserted
        // at the end.
        int elif = SpaServis.GorevliKaydet(new SpaGorevli { Adi = "Elif", MekanId = mekan, PrimOran = 10 });
        int can = SpaServis.GorevliKaydet(new SpaGorevli { Adi = "Can", MekanId = mekan, PrimOran = 5 });
        int grup = SpaServis.HizmetGrupKaydet(new HizmetGrup { Kodu = "MAS", Adi = "Masaj" });
        // The 60-minute duration sets the booking's end time, and the 1000 TL price becomes the
        // sale's total.
        SpaServis.HizmetKaydet(new Hizmet { GrupId = grup, Kodu = "M60", Adi = "Klasik Masaj", Sure = 60, Fiyat1 = 1000, Doviz1 = "TL" });

        // SpaFisGirisForm "Yeni Satış": müşteri adı zorunlu.
        var fis = new SpaFis { Misafir = "John Smith", OdaNo = "204", MekanId = mekan, SatisciId = can };
        // A slip carrying only a seller is refused on the empty guest name.
        Assert.Equal("Müşteri adı boş geçilemez.", Hata(() => SpaServis.FisKaydet(new SpaFis { SatisciId = can })));
        int fisId = SpaServis.FisKaydet(fis);
        // Hizmet kutucuğu sepete ekler, ajandada Elif'in 14:00 hücresine sürüklenir (IslemZamanla).
        SpaServis.HizmetEkle(fisId, SpaServis.SatisStoklari("HIZMET", grup).Single(), 1, 0, SpaServis.Kurlar());
        SpaServis.IslemZamanla(SpaServis.Islemler(fisId).Single().Id, elif, Bugun.AddHours(14));
        var randevu = SpaServis.AjandaKayitlari(Bugun).Single();
        // The end time is the 14:00 start plus the service's 60 minutes; Caption joins room number
        // and guest as "204 / John Smith".
        Assert.Equal(("Klasik Masaj", "Elif", Bugun.AddHours(15), "204 / John Smith"), (randevu.HizmetAdi, randevu.GorevliAdi, randevu.Bitis, randevu.Caption));

        // SpaOdemeForm: nakit tahsilat ve "Satışı Kapat"; kapalı satışın hizmeti silinemez.
        SpaServis.OdemeleriKaydet(fisId, new[] { new SpaOdeme { TurId = 1, Tur = "Nakit", Tutar = 1000, Kur = 1, Doviz = "TL", Zaman = DateTime.Now } }, 0, true);
        var kapali = SpaServis.FisGetir(fisId)!;
        // With TL at rate 1 the net amount, its TL value and the cash paid are all 1000.
        Assert.Equal((true, 1000m, 1000m, 1000m), (kapali.Kapandi, kapali.NetTutar, kapali.NetTl, kapali.Nakit));
        // The agenda entry's Id serves as the operation id, and a closed sale refuses to delete
        // it.
        Assert.Equal("Kapalı satış hizmeti silinemez.", Hata(() => SpaServis.IslemSil(randevu.Id)));

        // "Fiş Yazdır": SpaFisYazdir'in şablona verdiği başlık ve satırlar.
        var kaynak = (RaporVeriKaynak)typeof(SpaServis).Assembly.GetType("ElmeMex.Masaustu.Forms.SpaFisYazdir")!
            .GetMethod("Kaynak", BindingFlags.Public | BindingFlags.Static)!
            .Invoke(null, new object[] { kapali, SpaServis.Islemler(fisId), SpaServis.Odemeler(fisId) })!;
        // The header values come back as formatted text with dot for thousands and comma for
        // decimals, and the payment line names type, amount and currency.
        Assert.Equal(("John Smith", "Can", "1.000,00", "Tahsilat: Nakit 1.000,00 TL"),
            ((string)kaynak.BaslikSatir!["MISAFIR"], (string)kaynak.BaslikSatir["SATISCI"], (string)kaynak.BaslikSatir["NETTUTAR"], (string)kaynak.BaslikSatir["ODEMELER"]));
        // SAATARALIK is built from the scheduled start and end; NETTL stays a decimal in the table
        // while the header amount is text.
        Assert.Equal(("14:00-15:00", "Elif", 1000m), ((string)kaynak.Tablo.Rows[0]["SAATARALIK"], (string)kaynak.Tablo.Rows[0]["GOREVLI"], (decimal)kaynak.Tablo.Rows[0]["NETTL"]));

        // Prim raporu: satışçıya %5, hizmeti yapan görevliye %10; kasa raporu nakit TL toplamı.
        Assert.Equal(new[] { ("Satışçı", "Can", 50m), ("Görevli", "Elif", 100m) },
            SpaServis.PrimRaporu(Bugun, Bugun, true).Select(p => (p.Rol, p.Personel, p.PrimTl)));
        // The commission lines above come from 1000 × 5% = 50 for seller Can and 1000 × 10% = 100
        // for Elif, who performed the service; the cash report has a single TL cash row of 1000.
        Assert.Equal(("Nakit", 1000m), SpaServis.KasaRaporu(Bugun, Bugun, false).Select(k => (k.OdemeTuru, k.Tl)).Single());
    }

    [Fact]
    public void DaireTaksitliSatilirKiraSozlesmesiAylikOdemePlaniKurar()
    {
        var o = new FirmaOrtami(266);
        o.OturumAc(o.KullaniciEkle("EMLAK1", "1", true));
        // Genel Tanımlar → Muhasebe Grupları: bir proje (tip 7) ve iki daire (tip 8); "AnaGrubu" projeyi adıyla ya da koduyla bağlar.
        int proje = TanimServis.MuhGrupKaydet(new MuhGrupTanim { Kodu = "DK", Adi = "Deniz Konutları", TipId = 7, Aktif = true });
        int d1 = TanimServis.MuhGrupKaydet(new MuhGrupTanim { Kodu = "A-1", Adi = "A Blok 1", TipId = 8, AnaGrubu = "Deniz Konutları", Aktif = true });
        // Links by "dk" to the project coded "DK", so AnaGrubu is matched against the code
        // ignoring case as well as against the name.
        int d2 = TanimServis.MuhGrupKaydet(new MuhGrupTanim { Kodu = "A-2", Adi = "A Blok 2", TipId = 8, AnaGrubu = "dk", Aktif = true });
        // Has no AnaGrubu, so it stays out of the project's flat list and its flat counts.
        TanimServis.MuhGrupKaydet(new MuhGrupTanim { Kodu = "X-1", Adi = "Bağsız Daire", TipId = 8, Aktif = true });
        // EmlakDaireKartForm: proje seçilince yalnız o projenin daireleri listelenir.
        Assert.Equal(new[] { "A Blok 1", "A Blok 2" }, EmlakServis.Daireler(proje).Select(d => d.Adi));
        int alici = Kayit.Cari("Hans Müller"), satici = Kayit.Cari("Deniz Yapı");

        // EmlakSatisKartForm: bir daire (EmlakDaireKartForm), 4 taksit, ilki 10.000 ("Taksit Oluştur").
        var satis = new EmlakSatis
        {
            AliciHesapId = alici, AliciAdSoyad = "Hans Müller", SaticiHesapId = satici, Doviz = "EURO", Kur = 35,
            ReelFiyat = 100000, TaksitSayisi = 4, IlkTaksitTutar = 10000, IlkTaksitVade = Bugun.AddMonths(1),
            DaireSatirlari = { new EmlakDaire { ProjeId = proje, DaireId = d1, DaireKodu = "A-1", ReelFiyati = 100000, Doviz = "EURO", Kur = 35 } },
        };
        // Instalments are generated into the sale before saving: after the first 10000, the
        // remaining 100000 − 10000 = 90000 splits into 3 × 30000, a month apart from the first due
        // date.
        satis.Taksitler = EmlakServis.SatisTaksitUret(satis);
        int satisId = EmlakServis.SatisKaydet(satis);
        var kayitli = EmlakServis.SatisGetir(satisId)!;
        Assert.Equal(new[] { (Bugun.AddMonths(1), 10000m), (Bugun.AddMonths(2), 30000m), (Bugun.AddMonths(3), 30000m), (Bugun.AddMonths(4), 30000m) },
            kayitli.Taksitler.Select(t => (t.Tarih, t.Tutar)));
        // Daireler lists the sold flat codes; the last due date is the fourth instalment's.
        Assert.Equal(("A-1", Bugun.AddMonths(4), (int?)d1), (kayitli.Daireler, kayitli.SonTaksitVade!.Value, (int?)kayitli.DaireSatirlari.Single().DaireId));
        // Saving the sale marks its flat "SATILDI"; the second flat shows an empty status at this
        // point.
        Assert.Equal(new[] { ("A Blok 1", "SATILDI"), ("A Blok 2", "") }, EmlakServis.Daireler(proje).Select(d => (d.Adi, d.Durum)));

        // EmlakKiraKartForm: ikinci daire 12 ay kiraya; kiracısız kontrat reddedilir.
        var kira = new EmlakKira { ProjeId = proje, DaireId = d2, KiraciAdSoyad = "Ayşe Demir", KiraBaslangic = Bugun, SureAy = 12, AylikKira = 15000, KiraDoviz = "TL", OdemeSekli = "BANKA" };
        // Refused even with flat and duration, because there is neither tenant name nor tenant
        // account.
        Assert.Equal("Kiracı ad soyad girin ya da kiracı hesabı seçin.", Hata(() => EmlakServis.KiraKaydet(new EmlakKira { DaireId = d2, SureAy = 12 })));
        kira.Taksitler = EmlakServis.KiraTaksitUret(kira);
        var plan = EmlakServis.KiraGetir(EmlakServis.KiraKaydet(kira))!.Taksitler;
        // 12 monthly instalments of 15000 give 180000, the first on the start date and the last
        // eleven months later, each with the contract's payment type.
        Assert.Equal((12, 180000m, Bugun.AddMonths(11), "BANKA"), (plan.Count, plan.Sum(t => t.Tutar), plan[^1].Tarih, plan[0].OdemeTuru));

        // Durum analizi (PRL_EMLAKDURUM_RAPOR): satış TL'ye çevrilir; projenin daire sayıları.
        var durum = EmlakServis.DurumRaporu(Bugun, Bugun, "TL", false).Single();
        // The sale is converted at its own rate, 100000 × 35 = 3500000 TL; buyer debt equals the
        // net price because no collection is recorded.
        Assert.Equal(("Deniz Konutları", 3500000m, 3500000m), (durum.Proje, durum.NetFiyat, durum.AliciBorc));
        // Only the two linked flats count; the rented flat counts as remaining, not sold.
        Assert.Equal((2, 1, 1), (durum.ToplamDaire, durum.Satilan, durum.Kalan));
    }

    [Fact]
    public void TasinmazTuruVeProjeEmlakTipiKartlardanKaydedilir()
    {
        var o = new FirmaOrtami(266);
        o.OturumAc(o.KullaniciEkle("EMLAK2", "1", true));
        TanimServis.MuhGrupKaydet(new MuhGrupTanim { Kodu = "DK", Adi = "Deniz Konutları", TipId = 7, Aktif = true });

        // Taşınmaz Türleri → Ekle (EmlakTipKartForm): tür boşsa kaydedilmez.
        Assert.Equal((false, "Taşınmaz türü girin."), Kayit.KartKaydet(new Forms.EmlakTipKartForm(null)));
        // The extra pairs set the card's private fields by name before saving.
        Assert.True(Kayit.KartKaydet(new Forms.EmlakTipKartForm(null), ("_tur", "2+1 Daire"), ("_aidat", "750"), ("_dvz", "TL")).Kaydedildi);

        // Proje Emlak Tipleri → Ekle (ProjeEmlakTipKartForm): proje seçilmeden kaydedilmez; tip seçilince aidat tipten gelir.
        var kart = new Forms.ProjeEmlakTipKartForm(null);
        // Refused before a project is chosen.
        Assert.Equal((false, "Proje seçin."), Kayit.KartKaydet(kart));
        foreach (var ad in new[] { "_proje", "_tip" })
        {
            // GetField finds the private combo box by name; a renamed field makes the
            // null-forgiving cast fail with an exception.
            var cb = (ComboBox)typeof(Forms.ProjeEmlakTipKartForm).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(kart)!;
            // Picks the last entry, which here is the one project and the one type created above.
            cb.SelectedIndex = cb.Items.Count - 1;
        }
        // The same form instance is saved again, now with both selections.
        Assert.True(Kayit.KartKaydet(kart).Kaydedildi);
        // Aidat 750 and TL were never entered on this card; they came from the chosen type.
        Assert.Equal(("Deniz Konutları", "2+1 Daire", 750m, "TL"),
            EmlakServis.ProjeTipleri(KayitDurum.Aktif).Select(t => (t.ProjeAdi, t.EmlakTuru, t.Aidat, t.Dvz)).Single());
    }

    [Fact]
    public void InsaatSozlesmesiBolumVeIsKalemleriyleGerceklesmeyiHesaplar()
    {
        var o = new FirmaOrtami(384);
        o.OturumAc(o.KullaniciEkle("PRJ1", "1", true));
        // Sira fixes the order of the section definitions.
        int kaba = InsaatProjeServis.BolumTanimKaydet(new ProjeBolumTanim { Adi = "Kaba İnşaat", Sira = 1 });
        int ince = InsaatProjeServis.BolumTanimKaydet(new ProjeBolumTanim { Adi = "İnce İşler", Sira = 2 });
        int temel = InsaatProjeServis.IsTanimKaydet(new ProjeIsTanim { Adi = "Temel" });
        int karkas = InsaatProjeServis.IsTanimKaydet(new ProjeIsTanim { Adi = "Karkas" });
        int veren = Kayit.Cari("Deniz Konut"), ustlenen = Kayit.Cari("Usta Yapı");

        // Sözleşmeler ekranı: iki bölüm; kaba inşaatın temeli bitti (%50), 20.000 ödendi.
        var s = new ProjeSozlesme
        {
            IsiVerenHesapId = veren, IsiUstlenenHesapId = ustlenen, AnlasmaTutari = 100000, SozlesmeNo = "S-001",
            Bolumler =
            {
                new ProjeBolum { BolumTanimId = kaba, OdenecekOran = 60, OdenecekTutar = 60000, OdemeTutari = 20000, OdemeTarihi = Bugun, OdemeTuru = 0,
                    Detaylar = { new ProjeDetay { IsTanimId = temel, Durum = 2, Oran = 50 }, new ProjeDetay { IsTanimId = karkas, Durum = 1, Oran = 50 } } },
                new ProjeBolum { BolumTanimId = ince, OdenecekOran = 40, OdenecekTutar = 40000, Sira = 1 },
            },
        };
        // A contract with only the contractor and an amount is refused on the missing employer.
        Assert.Equal("İşi Veren Firma seçin.", Hata(() => InsaatProjeServis.Kaydet(new ProjeSozlesme { IsiUstlenenHesapId = ustlenen, AnlasmaTutari = 1 })));
        int id = InsaatProjeServis.Kaydet(s);

        var liste = InsaatProjeServis.Sozlesmeler(KayitDurum.Aktif).Single();
        // Remaining is the agreed amount minus payments, 100000 − 20000 = 80000; realised counts
        // only finished items (Durum 2), 60000 × 50% = 30000, which is 30% of 100000.
        Assert.Equal(("S-001", "Deniz Konut", 80000m, 30000m, 30m), (liste.SozlesmeNo, liste.IsiVerenHesapAdi, liste.KalanTutar, liste.GerceklesenTutar, liste.GerceklesenYuzde));
        var g = InsaatProjeServis.Getir(id);
        // The section without items realises 0; item names come back in the order they were given.
        Assert.Equal(new[] { ("Kaba İnşaat", "Temel,Karkas", 30000m), ("İnce İşler", "", 0m) },
            g.Bolumler.Select(b => (b.BolumTanimAdi, string.Join(",", b.Detaylar.Select(d => d.IsTanimAdi)), b.GerceklesenTutar)));

        // Düzeltme: karkas da bitti, ince işler bölümü çıkarıldı (kayıtta silinir).
        g.Bolumler[0].Detaylar[1].Durum = 2;
        g.Bolumler.RemoveAt(1);
        // Saving the loaded contract updates it under the same id.
        InsaatProjeServis.Kaydet(g);
        // With both items finished the remaining section realises 60000 × (50 + 50)% = 60000.
        Assert.Equal((1, 60000m), (InsaatProjeServis.Getir(id).Bolumler.Count, InsaatProjeServis.Sozlesmeler(KayitDurum.Aktif).Single().GerceklesenTutar));
    }
}
