/*
 * Tests drive the technical-service form, service contracts with monthly invoice periods, and
 * production recipes and slips through the same service calls the screens make, checking stored
 * totals, stock balances and reports. Each test builds its own FirmaOrtami, adds and logs in a
 * user, and Dispose ends that session after the test. Validation is checked through Hata, which
 * captures the thrown exception's message for exact comparison. Each test runs its flow in order,
 * so later steps such as invoicing, approval or deletion act on records the earlier steps created.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Teknik servis formu (ServisFormKartForm/ListForm), hizmet sözleşmesi ve dönem faturaları (SozlesmeKartForm,
/// SozlesmeFaturaForm), üretim reçetesi ve üretim fişi (UretimReceteKartForm, UretimFisKartForm) — ekranların çağırdığı servisler üzerinden.
/// </summary>
public class ServisUretimTestleri : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance per test and disposes it afterwards, so the logged-in user
    /// never carries over into the next test.
    /// </summary>
    public void Dispose() => Auth.Oturum.Bitir();

    /// <summary>
    /// ThrowsAny accepts any exception type and fails the test when nothing is thrown; returning
    /// Message lets validation texts be compared word for word.
    /// </summary>
    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;
    /// <summary>
    /// Static readonly, so it is read once when the class is first used and every date in a run
    /// shares that day.
    /// </summary>
    static readonly DateTime Bugun = DateTime.Today;

    [Fact]
    public void ServisFormuKabuldenTeslimeParcaVeIscilikleRaporaYansir()
    {
        var o = new FirmaOrtami(240);
        o.OturumAc(o.KullaniciEkle("TS1", "1", true));
        var durumlar = TeknikServisServis.Durumlar();   // ilk açılışta varsayılan durumlar kurulur
        // Single throws unless each default status exists exactly once under that name, so this
        // also checks the seeded list.
        int alindi = durumlar.Single(d => d.Adi == "Servise Alındı").Id, teslim = durumlar.Single(d => d.Adi == "Teslim Edildi").Id;
        int usta = TeknikServisServis.GorevliKaydet(new ServisGorevli { AdSoyad = "Mert Usta", PrimOran = 10 });
        int ekran = Kayit.Stok(o, "Ekran", "8690100", 1500), cari = Kayit.Cari("Ay Market");

        // Kabul: müşteri, cihaz, şikâyet; parça (stoklu, KDV dahil) ve işçilik (stoksuz, KDV hariç) satırı.
        var f = new ServisFormKayit
        {
            DurumId = alindi, CariId = cari, Unvani = "Ay Market", Marka = "Samsung", Model = "A52", SeriNo = "SN1",
            MusteriTalebi = "Ekran kırık", GorevliId = usta,
            Parcalar =
            {
                new ServisParca { StokId = ekran, Barkod = "8690100", Miktar = 1, BFiyat = 1500, Kdv = 20, KdvDahil = true },
                new ServisParca { Aciklama = "İşçilik", Miktar = 1, BFiyat = 500, Kdv = 20, KdvDahil = false },
            },
        };
        // A form carrying only a status is refused on the empty customer title.
        Assert.Equal("Müşteri ünvanı / ad soyad boş olamaz.", Hata(() => TeknikServisServis.FormKaydet(new ServisFormKayit { DurumId = alindi })));
        int id = TeknikServisServis.FormKaydet(f);
        // FormNo is written back into the saved object. Toplam adds the entered prices, 1500 + 500
        // = 2000; NetToplam adds KDV only to the KDV-exclusive labour line, 1500 + 500 × 1.20 =
        // 2100.
        Assert.Equal(("1", 2000m, 2100m), (f.FormNo, f.Toplam, f.NetToplam));
        // A form in the intake status counts as open.
        Assert.Equal(new[] { "Ay Market" }, ServisRaporServis.AcikFormlar().Select(a => a.Unvan));

        // Teslim: tespit ve yapılan işlem yazılır, durum "Teslim Edildi", bitiş tarihi; sonra onaylanır.
        var kayitli = TeknikServisServis.FormGetir(id)!;
        kayitli.TespitEdilenAriza = "Panel arızalı"; kayitli.YapilanIslemler = "Ekran değişti";
        kayitli.DurumId = teslim; kayitli.BitisTarih = Bugun; kayitli.TeslimAlan = "Ali";
        // Saving the loaded record updates the same form instead of adding one, which the
        // single-row checks below rely on.
        TeknikServisServis.FormKaydet(kayitli);
        // "Fatura Kes" (ServisFatura): kaydedilen satış faturası forma bağlanır.
        int fatId = FaturaServis.Ekle(new FaturaBaslik { Tur = -1, FisTurId = 52, FisTurAdi = "Satış Faturası", HesapId = cari, Unvani = "Ay Market",
            Tarih = Bugun, Vade = Bugun, Doviz = "TL", Kur = 1, Kdv = 350, GToplam = 2100, SubeId = o.SubeId, DepoId = o.DepoId },
            new[] { new FaturaKalem { StokId = ekran, Adi = "Ekran", Adet = 1, BFiyat = 1750, KdvOran = 20, Birim = "Adet" } });
        // The invoice's 1750 net plus 20% KDV gives 350 and a grand total of 2100, the form's
        // NetToplam; linking stores its id as the form's FatId.
        TeknikServisServis.FormFaturaBagla(id, fatId);
        Assert.Equal(fatId, TeknikServisServis.FormGetir(id)!.FatId);
        // Loaded before approval is switched on, so the refused save below is decided by the
        // approval stored for the form, not by anything set on this copy later.
        kayitli = TeknikServisServis.FormGetir(id)!;
        // Takes an array of ids, so several forms can be approved in one call.
        TeknikServisServis.OnayDegistir(new[] { id }, true);
        Assert.Equal("Onaylı servis formu değiştirilemez — önce onayı kaldırın.", Hata(() => TeknikServisServis.FormKaydet(kayitli)));
        var son = TeknikServisServis.Formlar(Bugun, Bugun, 0, KayitDurum.Aktif).Single();
        // The part count of 2 shows that delivery, invoice linking and approval kept both lines.
        Assert.Equal(("Teslim Edildi", "Ali", true, 2), (son.DurumAdi, son.TeslimAlan, son.Onayli, TeknikServisServis.FormGetir(id)!.Parcalar.Count));

        // Servis raporları: durum özeti ve parça kullanımı; açık formlar listesi boşalır.
        var formlar = ServisRaporServis.Formlar(Bugun, Bugun);
        // DurumOzeti groups the listed forms by status; the amount is the KDV-inclusive 2100.
        Assert.Equal(("Teslim Edildi", 1, 2100m), ServisRaporServis.DurumOzeti(formlar).Select(d => (d.Adi, d.Adet, d.Tutar)).Single());
        // Part usage reports each line KDV-inclusive: the part's 1500 stays as entered, labour
        // becomes 500 × 1.20 = 600.
        Assert.Equal(new[] { ("Ekran", 1500m), ("İşçilik", 600m) }, ServisRaporServis.ParcaKullanim(Bugun, Bugun).Select(p => (p.Adi, p.Tutar)));
        // Once delivered, the form drops out of the open list.
        Assert.Empty(ServisRaporServis.AcikFormlar());
    }

    [Fact]
    public void SozlesmeDonemleriOlusurAyinDonemiFaturalanir()
    {
        var o = new FirmaOrtami(240);
        o.OturumAc(o.KullaniciEkle("TS1", "1", true));
        int cari = Kayit.Cari("Ay Market"), gelir = Kayit.Cari("Yazılım Destek Gelirleri", 600);
        // Starting on the first of this month puts the first period in the month that
        // FaturaDonemleri is asked for below.
        var ilk = new DateTime(Bugun.Year, Bugun.Month, 1);

        // SozlesmeKartForm: 3 aylık, aylık 1.200 (KDV dahil) yazılım bedeli, hizmet faturası (62) gelir hesabına.
        var s = new Sozlesme { HesapId = cari, BaslangicTarihi = ilk, IlkFaturaTarihi = ilk, BitisTarihi = ilk.AddMonths(3).AddDays(-1),
            Ay = 3, AylikTutar = 1200, ToplamTutar = 3600, YazilimBedeli = 1200, YazilimHesapId = gelir, KdvDahil = true, FisTurId = 62 };
        // An empty contract is refused on the missing account.
        Assert.Equal("Cari hesap seçilmeli.", Hata(() => TeknikServisServis.SozlesmeKaydet(new Sozlesme())));
        int id = TeknikServisServis.SozlesmeKaydet(s);
        // One period is created per month of Ay, and the return value is how many were created.
        Assert.Equal(3, TeknikServisServis.DonemOlustur(id));
        // Each period's invoice date is the last day of its month: the first day plus n months
        // minus one day, for n = 1 to 3.
        Assert.Equal(new[] { ilk.AddMonths(1).AddDays(-1), ilk.AddMonths(2).AddDays(-1), ilk.AddMonths(3).AddDays(-1) },
            TeknikServisServis.Donemler(id).Select(d => d.FTarih));

        // SozlesmeFaturaForm: bu ayın dönemleri → "Faturaları Hazırla".
        var sonuc = SozlesmeFaturaServis.Hazirla(TeknikServisServis.FaturaDonemleri(Bugun.Year, Bugun.Month));
        // Only the first period falls in this month, so one invoice is cut and none fail.
        Assert.Equal((1, 0), (sonuc.Kesilen, sonuc.Hatalar.Count));
        var donem = TeknikServisServis.Donemler(id)[0];
        Assert.True(donem.Kesildi);
        var fatura = FaturaServis.Getir(donem.FatId)!;
        // The invoice takes the contract's slip type 62 and account, the period's date, and 1200
        // as grand total, since KdvDahil marks the monthly amount as gross.
        Assert.Equal((62, cari, donem.FTarih, 1200m), (fatura.FisTurId, fatura.HesapId, fatura.Tarih, fatura.GToplam));

        // Aynı ay ikinci kez hazırlanınca fatura kesilmez; faturalı dönem varken dönemler yeniden kurulamaz.
        Assert.Equal(0, SozlesmeFaturaServis.Hazirla(TeknikServisServis.FaturaDonemleri(Bugun.Year, Bugun.Month)).Kesilen);
        // StartsWith because the message continues past this prefix; once any period is invoiced
        // the periods cannot be rebuilt.
        Assert.StartsWith("Bu sözleşmenin faturası kesilmiş dönemleri var", Hata(() => TeknikServisServis.DonemOlustur(id)));
        // Still 3 periods and 1 invoiced, so neither the second Hazirla nor the refused
        // DonemOlustur changed them.
        Assert.Equal((3, 1), (TeknikServisServis.Sozlesmeler(KayitDurum.Aktif).Single().DonemSayisi, TeknikServisServis.Sozlesmeler(KayitDurum.Aktif).Single().KesilenSayisi));
    }

    [Fact]
    public void UretimFisiHammaddeyiTuketirMamulStogaGirer()
    {
        var o = new FirmaOrtami(294);
        o.OturumAc(o.KullaniciEkle("URT1", "1", true));
        int un = Kayit.Stok(o, "Un", "8690201", 0), seker = Kayit.Stok(o, "Şeker", "8690202", 0), kek = Kayit.Stok(o, "Kek", "8690203", 12);
        // Enters 10 flour and 5 sugar into the depot as (stock, quantity) pairs; the cake itself
        // starts with no stock.
        Kayit.Gir(o, o.DepoId, (un, 10), (seker, 5));

        // UretimReceteKartForm: 10 kek için 2 kg un + 1 kg şeker (%10 fire), maliyetler stok kartından.
        UretimServis.ReceteKaydet(new UretimRecete { StokId = kek, ReceteAdi = "Kek Reçetesi", Carpan = 10 }, new[]
        {
            new UretimReceteSatir { StokId = un, Kodu = "8690201", Birim = "KG", Miktar = 2, BirimMaliyet = 20 },
            new UretimReceteSatir { StokId = seker, Kodu = "8690202", Birim = "KG", Miktar = 1, FireYuzde = 10, BirimMaliyet = 30 },
        });
        var recete = UretimServis.Receteler().Single();
        // Cost for one batch of 10: flour 2 × 20 = 40, sugar 1 × 1.10 for waste × 30 = 33,
        // together 73.
        Assert.Equal(("Kek", 73m, 2), (recete.MamulAdi, recete.Maliyet, recete.SatirSayisi));

        // UretimFisKartForm: reçeteden 2 parti (20 kek), aynı depodan tüketip aynı depoya üretir.
        var kalem = new UretimKalem { ReceteId = recete.Id, ReceteAdi = recete.ReceteAdi, MamulStokId = kek, MamulAdi = recete.MamulAdi,
            Birim = recete.MamulBirim, Carpan = recete.Carpan, ReceteMaliyet = recete.Maliyet, Parti = 2, SatisFiyat = recete.SatisFiyat };
        // Two batches yield Carpan × Parti = 20 cakes and consume 2 × 2 = 4 flour and 1.1 × 2 =
        // 2.2 sugar from the same depot the cakes enter; the returned id is the depot slip id.
        int fisId = UretimServis.FisKaydet(new UretimFisi { Eno = "U1", GSubeId = o.SubeId, GDepoId = o.DepoId, CSubeId = o.SubeId, CDepoId = o.DepoId }, new[] { kalem });

        // Waste is taken from stock too: flour 10 − 4 = 6, sugar 5 − 2.2 = 2.8.
        Assert.Equal((20m, 6m, 2.8m), (DepoFisServis.Bakiye(kek), DepoFisServis.Bakiye(un), DepoFisServis.Bakiye(seker)));
        // The per-depot balances agree with the overall ones because every movement stayed inside
        // one depot.
        Assert.Equal((6m, 2.8m), (UretimServis.Bakiyeler(o.DepoId)[un], UretimServis.Bakiyeler(o.DepoId)[seker]));
        var fis = UretimServis.Fisler(KayitDurum.Aktif, Bugun, Bugun).Single();
        // Total cost is recipe cost × batches, 73 × 2 = 146.
        Assert.Equal((fisId, 20m, 146m, "Kek"), (fis.DepoFisId, fis.TAdet, fis.TTutar, fis.Mamuller));

        // Üretim Analizi: 20 kek, maliyet 146 ve tüketilen iki hammadde.
        var analiz = UretimServis.Analiz(Bugun, Bugun, 0);
        Assert.Equal(("Kek", 20m, 146m, 1), (analiz.Mamuller.Single().Adi, analiz.Mamuller.Single().Miktar, analiz.Maliyet, analiz.FisSayisi));
        Assert.Equal((Bugun, 20m, 146m), analiz.Gunluk.Single());   // günlük grafik: üretilen miktar ve maliyet
        // Both sides are sorted by name so only the contents, not the report's order, are
        // compared.
        Assert.Equal(new[] { ("Un", 4m), ("Şeker", 2.2m) }.OrderBy(h => h.Item1), analiz.Hammaddeler.Select(h => (h.Adi, h.Miktar)).OrderBy(h => h.Item1));

        // Fiş silinince üretim ve tüketim birlikte geri alınır.
        UretimServis.FisSil(fis);
        // Deleting the slip removes the 20 cakes and returns the materials to their entered 10 and
        // 5.
        Assert.Equal((0m, 10m, 5m), (DepoFisServis.Bakiye(kek), DepoFisServis.Bakiye(un), DepoFisServis.Bakiye(seker)));
    }
}
