/*
 * Runs the accounting services end to end against a fresh firm for each test. Every test builds a
 * FirmaOrtami, logs an admin user in, and creates accounts and stock through the Kayit helpers. It
 * then posts documents through the same service calls the forms make and checks the resulting
 * balances with CariServis, DepoFisServis and the report services. Some tests drive real forms
 * (FaturaKartForm, MuhasebeDashboardForm) and read their private fields by reflection. The
 * reconciliation test also starts an external SMTP script and inspects the .eml file it writes.
 */
using ElmeMex.Masaustu.Common;
using System.Reflection;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Cari ekstresi, satış faturası ve muhasebe fişi: hareketler bakiyeye programın kendi sorgularıyla yansır.</summary>
public class MuhasebeTestleri : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test and disposes it afterwards, so
    /// ending the static Auth.Oturum session here stops one test's login from leaking into the
    /// next.
    /// </summary>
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

        // The statement covers today only, so yesterday's debit note falls before the range and
        // has to appear as a carried-over row rather than as its own line. Every row carries a
        // running balance.
        var ekstre = CariServis.Ekstre(cari, DateTime.Today, DateTime.Today).Rows.Cast<DataRow>()
            .Select(r => (r.Str("BELGENO"), r.Ondalik("BORC"), r.Ondalik("ALACAK"), r.Ondalik("BAKIYE"), r.Str("KARSIHESAP"))).ToList();
        // Traced: DEVIR brings in 1000 as debit, then T1 credits 400, so the running balance is
        // 1000 − 400 = 600. The counter-account column names the cash account for the collection
        // and is empty on the carried row.
        Assert.Equal(new[] { ("DEVIR", 1000m, 0m, 1000m, ""), ("T1", 0m, 400m, 600m, "Merkez Kasa") }, ekstre);
        // The overall balance matches the statement's last row. The cash account is the debit side
        // of the same collection, so it holds +400.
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
        // Line VAT at 20 %: tea 3 × 100 = 300 gives 60 and sugar 2 × 50 = 100 gives 20, so kdv is
        // 80. The grand total is net 400 + 80 = 480.
        decimal kdv = kalemler.Sum(k => k.KdvTutar);
        // The sign comes from SatisTuru: a sales type yields Tur −1, which the assertion after the
        // save expects for type 52.
        var bas = new FaturaBaslik
        {
            Tur = FaturaServis.SatisTuru(52) ? -1 : 1, FisTurId = 52, FisTurAdi = "Satış Faturası", HesapId = cari,
            Unvani = "Ay Market", FatNo = "F0001", SubeId = ortam.SubeId, DepoId = ortam.DepoId,
            Kdv = kdv, GToplam = kalemler.Sum(k => k.Net) + kdv,
        };
        // Ekle writes the header and its lines in one call. The checks below show that it also
        // reduces stock in the header's depot and debits the account.
        int fatId = FaturaServis.Ekle(bas, kalemler);

        Assert.Equal((-1, 480m), (FaturaServis.Getir(fatId)!.Tur, FaturaServis.Getir(fatId)!.GToplam));
        Assert.Equal(2, FaturaServis.Satirlar(fatId).Count);
        // Kayit.Gir put 10 of each item in stock, so the sale leaves 10 − 3 = 7 tea and 10 − 2 = 8
        // sugar.
        Assert.Equal((7m, 8m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(seker)));
        Assert.Equal(480m, CariServis.AdVeBakiye(cari).Bakiye);

        // Satış Kârlılığı: satır ve fatura iskontolarının çarpım zinciri, KDV hariç satış 400.
        Assert.Equal(400m, Math.Round(MaliyetServis.Karlilik(DateTime.Today, DateTime.Today, false, true, false).Sum(k => k.Satis), 2));

        // Deleting needs both the id and the invoice number. Afterwards tea is back to 10 and the
        // customer to 0, so deletion reverses both the stock posting and the ledger posting.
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
            // The local helper sets only the type and each line's account, debit and credit, so
            // validation in Kaydet depends on nothing else.
            var b = new MuhasebeFisBaslik { FisTurId = 41 };
            b.Satirlar.AddRange(s.Select(x => new MuhasebeFisSatir { HesapId = x.Hesap, Borc = x.Borc, Alacak = x.Alacak }));
            return b;
        }
        // Balances read as debit minus credit: the debited account shows +250 and the credited
        // bank shows −250.
        int fisId = MuhasebeFisServis.Kaydet(Fis((cari, 250, 0), (banka, 0, 250)));
        Assert.Equal(2, MuhasebeFisServis.Getir(fisId)!.Satirlar.Count);
        Assert.Equal((250m, -250m), (CariServis.AdVeBakiye(cari).Bakiye, CariServis.AdVeBakiye(banka).Bakiye));

        // Debit 250 against credit 200 is refused, and the message opens with the debit figure.
        Assert.StartsWith("Borç (250", Assert.ThrowsAny<Exception>(() => MuhasebeFisServis.Kaydet(Fis((cari, 250, 0), (banka, 0, 200)))).Message);
        // The parent-account rule is pinned to InvalidOperationException, while the other two
        // rules are checked only with ThrowsAny.
        Assert.StartsWith("Ana hesaba muhasebe fişi işlenemez",
            Assert.Throws<InvalidOperationException>(() => MuhasebeFisServis.Kaydet(Fis((ana, 100, 0), (banka, 0, 100)))).Message);
        // With type 1, a single credit line and no header account, the save fails with the
        // header-account message.
        Assert.Equal("Fiş Hesabı seçin.",
            Assert.ThrowsAny<Exception>(() => MuhasebeFisServis.Kaydet(new MuhasebeFisBaslik { FisTurId = 1, Satirlar = { new() { HesapId = cari, Alacak = 5 } } })).Message);
        // Only the balanced fiş exists in MUH_FIS, so none of the three rejected saves left a
        // header row behind.
        Assert.Equal(1, Convert.ToInt32(SpHelper.Skaler(ortam.Dize, "SELECT COUNT(*) FROM MUH_FIS")));
    }

    [Fact]
    public void BankaEkstresiSatirlariBankaFisineIslenir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int banka = Kayit.Cari("Ziraat TL", 102), musteri = Kayit.Cari("Ay Market"), tedarikci = Kayit.Cari("Toptan Ltd", 320);

        // BankaEkstreKartForm'un Excel'den yapıştırıp karşı hesabı çözdükten sonra kaydettiği ekstre.
        var e = new BankaEkstre { HesapId = banka, TarihBas = DateTime.Today, TarihSon = DateTime.Today, Doviz = "TL" };
        // A positive Tutar is money coming into the bank and a negative one is money going out.
        // Each detail already names its counter-account.
        e.Detaylar.Add(new BankaEkstreDetay { Tarih = DateTime.Today, Aciklama = "Ay Market havale", BelgeNo = "DK-1", Tutar = 1200, Kur = 1, SDoviz = "TL", KarsiHesapId = musteri });
        e.Detaylar.Add(new BankaEkstreDetay { Tarih = DateTime.Today, Aciklama = "Toptan ödeme", BelgeNo = "DK-2", Tutar = -800.5m, Kur = 1, SDoviz = "TL", KarsiHesapId = tedarikci });
        BankaEkstreServis.Kaydet(e);
        // The statement is reloaded with Getir and passed on, rather than passing e, so the
        // details are the stored rows. The second argument is false in this run.
        BankaEkstreServis.FisleriOlustur(BankaEkstreServis.Getir(e.Id)!, false);

        // Each detail now points to the fiş that was generated for it.
        Assert.All(BankaEkstreServis.Getir(e.Id)!.Detaylar, d => Assert.True(d.FisId > 0));
        // The incoming 1200 credits the customer (−1200) and the outgoing 800.5 debits the
        // supplier (+800.5). The bank nets 1200 − 800.5 = 399.5.
        Assert.Equal((-1200m, 800.5m, 399.5m),
            (CariServis.AdVeBakiye(musteri).Bakiye, CariServis.AdVeBakiye(tedarikci).Bakiye, CariServis.AdVeBakiye(banka).Bakiye));
    }

    [Fact]
    public void MutabakatMailiSmtpSunucusunaGiderCevabiKaydedilir()
    {
        // stubs/Smtp: aldığı iletileri klasöre yazan SMTP stand-in'i.
        const int port = 18525;
        // The SMTP script writes received messages into this temp folder. The folder persists
        // between runs, which is why the existing files are captured before sending.
        string veri = Path.Combine(Path.GetTempPath(), "cyvodor-smtp-test");
        // The search starts from this source file's compile-time path (BuDosya) and climbs parent
        // directories until the stubs/Smtp/baslat.sh script is found.
        var dizin = new DirectoryInfo(Path.GetDirectoryName(BuDosya())!);
        while (!File.Exists(Path.Combine(dizin.FullName, "stubs", "Smtp", "baslat.sh"))) dizin = dizin.Parent!;
        // The script runs through bash with the port and the data folder as arguments. The test
        // waits for the script to exit and requires exit code 0 before it continues.
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash",
                   $"\"{Path.Combine(dizin.FullName, "stubs", "Smtp", "baslat.sh")}\" {port} \"{veri}\"") { UseShellExecute = false })!)
        { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }

        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ay = Kayit.Cari("Ay Market");
        // The account's e-mail column is written directly, so the reconciliation detail built
        // below has an address to assert on and to send to.
        SpHelper.SorguCalistir(ortam.Dize, "UPDATE MUH_HESAP SET EMAIL=@E WHERE HESAPID=@H", ("@E", "ay@market.test"), ("@H", ay));
        FisServis.FisEkle(ay, 0, 5, "Borç Dekontu", DateTime.Today, "B1", "Açılış", "TL", 1, 1500, 1500);

        // MutabakatOlusturForm: hesapla ve kaydet; MutabakatGonderForm: mail (PDF eki yazıcı ister, burada yok) ve işaret.
        var kr = new MutabakatKriter(DateTime.Today.AddMonths(-1), DateTime.Today, new[] { 120, 320 }, false, 0, null, null, true);
        // Hesapla computes per-account balances for the criteria and Kaydet stores them. The
        // returned header id is used to fetch both the header and its details.
        int id = MutabakatServis.Kaydet(kr, "Alıcı + Satıcı", "", MutabakatServis.Hesapla(kr));
        var b = MutabakatServis.Listele(KayitDurum.Aktif).Single(x => x.Id == id);
        // Only the account with a movement yields a detail; its 1500 comes from the debit note.
        var d = Assert.Single(MutabakatServis.Detaylar(id));
        Assert.Equal((1500m, "ay@market.test"), (d.Bakiye, d.Email));
        // The client is pointed at the loopback address on the script's port, with SSL off.
        MailServis.AyarKaydet(new SmtpAyar { Sunucu = "127.0.0.1", Port = port, Ssl = false, GonderenAdres = "muhasebe@firma.test" });
        var firma = MutabakatServis.Firma();
        // Remembering the existing .eml files lets the test pick out exactly one new file after
        // sending, even if earlier runs left files behind.
        var once = Directory.GetFiles(veri, "*.eml").ToHashSet();
        MailServis.Gonder(MailServis.AyarOku(), d.Email, MutabakatMail.Konu(b, d, firma), MutabakatMail.Html(b, d, firma));
        MutabakatServis.GonderildiIsaretle(d, d.Email);
        string eml = File.ReadAllText(Assert.Single(Directory.GetFiles(veri, "*.eml"), f => !once.Contains(f)));
        Assert.Contains("To: ay@market.test", eml);

        // The reply is entered by hand with status 2 and a counterpart balance of 1400, against
        // the 1500 recorded here.
        MutabakatServis.ElleCevap(d, 2, "Ayşe Yılmaz", "Bizde 1.400", 1400);   // MutabakatCevapDialog
        d = MutabakatServis.Detaylar(id).Single();
        // GonderildiIsaretle set the send status to 1. The manual reply stored status 2 and the
        // counterpart figure.
        Assert.Equal((1, 2, 1400m), (d.GonderimDurum, d.CevapDurum, d.CevapKarsiBakiye));
        // The header counters reflect the details: one sent, and the status-2 reply counted as not
        // agreed.
        Assert.Equal((1, 1), (MutabakatServis.Listele(KayitDurum.Aktif).Single(x => x.Id == id).Gonderilen, MutabakatServis.Listele(KayitDurum.Aktif).Single(x => x.Id == id).MutabikDegil));
    }

    [Fact]
    public void CekGirilirTahsilEdilirCiroEdilirIkinciTahsilReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ay = Kayit.Cari("Ay Market"), toptan = Kayit.Cari("Toptan Ltd", 320), banka = Kayit.Cari("Ziraat", 102), portfoy = Kayit.Cari("Portföy Çekleri", 101);
        // CekSenetKartForm'un kaydettiği alınan çek (durum 21).
        CekKayit Cek(string no, decimal tutar) => new()
        {
            CekTurId = 1, CekDurumId = 21, HesapId = ay, CekHesapId = portfoy, CekNo = no, Vade = DateTime.Today.AddDays(10),
            TeslimTarihi = DateTime.Today, Doviz = "TL", Tutar = tutar, TlTutar = tutar,
        };
        // Both cheques are received from the customer into the portfolio account in state 21, for
        // 5000 and 3000.
        int c1 = CekSenetServis.Kaydet(Cek("CK-1", 5000)), c2 = CekSenetServis.Kaydet(Cek("CK-2", 3000));

        // CekIslemForm: bankaya tahsil (35); ikinci kez reddedilir.
        CekSenetServis.TahsilatOdeme(c1, 35, banka, "102.0001", "Ziraat", DateTime.Today, "");
        // Once c1 has been collected, a repeated collection is refused with this message.
        Assert.Equal("Bu çek/senet zaten tahsil/ödeme edilmiş.",
            Assert.ThrowsAny<Exception>(() => CekSenetServis.TahsilatOdeme(c1, 35, banka, "102.0001", "Ziraat", DateTime.Today, "")).Message);

        // Ciro: kartta çıkış durumu "Verilen Çek" (31), cari tedarikçi; artık yalnız ödeme işlemi yapılabilir.
        var k2 = CekSenetServis.Getir(c2)!;
        // Endorsement is done by re-saving the card with a new state and holder, not through
        // TahsilatOdeme.
        k2.CekDurumId = 31; k2.HesapId = toptan;
        CekSenetServis.Kaydet(k2);
        // SonCekDurumId and SonHesapId report the state and holder from the latest save.
        Assert.Equal((31, toptan), (CekSenetServis.Getir(c2)!.SonCekDurumId, CekSenetServis.Getir(c2)!.SonHesapId));
        Assert.Equal("Bu çek için yalnız Ödeme işlemi yapılabilir.",
            Assert.ThrowsAny<Exception>(() => CekSenetServis.TahsilatOdeme(c2, 35, banka, "102.0001", "Ziraat", DateTime.Today, "")).Message);
        // Expected totals after both operations: customer −5000, supplier +3000, bank +5000 (from
        // c1's collection) and portfolio −3000.
        Assert.Equal((-5000m, 3000m, 5000m, -3000m), (CariServis.AdVeBakiye(ay).Bakiye, CariServis.AdVeBakiye(toptan).Bakiye,
            CariServis.AdVeBakiye(banka).Bakiye, CariServis.AdVeBakiye(portfoy).Bakiye));
    }

    [Fact]
    public void SiparisOnaylanirFaturayaAktarilirRezervdenDuser()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ay = Kayit.Cari("Ay Market");
        int cay = Kayit.Stok(ortam, "Çay", "8690030", 100), seker = Kayit.Stok(ortam, "Şeker", "8690031", 50);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (seker, 10));

        // SiparisKartForm.Kaydet'in gönderdiği satış siparişi; SiparisListForm "Onayla".
        int id = SiparisServis.Ekle(new SiparisBaslik { Eno = "SP-001", Satis = true, HesapId = ay, SubeId = ortam.SubeId, DepoId = ortam.DepoId },
            new List<SiparisKalem>
            {
                new() { StokId = cay, Barkod = "8690030", Adi = "Çay", Miktar = 3, BFiyat = 100 },
                new() { StokId = seker, Barkod = "8690031", Adi = "Şeker", Miktar = 2, BFiyat = 50 },
            });
        // Approval creates the reservation: 3 tea in the order's depot.
        SiparisServis.Onayla(id);
        SiparisBaslik Siparis() => SiparisServis.Listele(true, DateTime.Today, DateTime.Today).Single(x => x.SiparisId == id);
        // Rezerveler is keyed first by stock id and then by depot id. It is called here with 0 as
        // the second argument.
        Assert.Equal((SiparisDurum.Onayli, 3m), (Siparis().Durum, SiparisServis.Rezerveler(new[] { cay }, 0)[cay][ortam.DepoId].rezerveMiktari));

        // "Faturaya Aktar": fatura kartı siparişten dolar, kaydedilir, sipariş işaretlenir.
        using var kart = new FaturaKartForm(true, siparisKaynak: new SiparisFaturaKaynak(Siparis(), SiparisServis.Satirlar(id)));
        // KartKaydet sets the form's private invoice-number field and runs its save, returning
        // whether it saved. The new invoice id is then read from SonFatId to mark the order.
        Assert.True(Kayit.KartKaydet(kart, ("_fatno", "SF-SP1")).Kaydedildi);
        SiparisServis.FaturayaAktarildiIsaretle(id, kart.SonFatId);

        // The invoice built from the order totals 480, the same as the direct invoice above, and
        // the whole amount lands on the customer.
        Assert.Equal((480m, 480m), (FaturaServis.Getir(kart.SonFatId)!.GToplam, CariServis.AdVeBakiye(ay).Bakiye));
        Assert.Equal((7m, 8m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(seker)));
        Assert.Equal((SiparisDurum.FaturaKesildi, kart.SonFatId), (Siparis().Durum, Siparis().FatId));
        // Once the order is invoiced, neither product has a reservation entry, so the outer
        // dictionary is empty.
        Assert.Empty(SiparisServis.Rezerveler(new[] { cay, seker }, 0));   // faturası kesilen sipariş rezerv tutmaz
    }

    [Fact]
    public void TeklifSartlariylaYazdirilirFaturayaAktarilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ay = Kayit.Cari("Ay Market");
        int cay = Kayit.Stok(ortam, "Çay", "8690030", 100), seker = Kayit.Stok(ortam, "Şeker", "8690031", 50);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (seker, 10));
        // A reusable condition definition. Its returned id links the first offer condition to it.
        int sart = TeklifServis.SartTanimKaydet(0, "Teklif 15 gün geçerlidir.", 1);

        // With a blank offer number the form's save reports failure and a message instead of
        // throwing.
        using (var bos = new TeklifKartForm(null))
            Assert.Equal((false, "Teklif no girin."), Kayit.KartKaydet(bos, ("_no", "")));

        // TeklifKartForm.Kaydet'in gönderdiği teklif: iki satır, hazır şart ve elle yazılan şart.
        int id = TeklifServis.Ekle(new TeklifBaslik { TeklifNo = "TK-001", Tarih = DateTime.Today, HesapId = ay, Doviz = "TL", Kur = 1 },
            new List<TeklifKalem>
            {
                new() { StokId = cay, Barkod = "8690030", Adi = "Çay", Miktar = 4, Birim = "ADET", BFiyat = 100, KdvOran = 20 },
                new() { StokId = seker, Barkod = "8690031", Adi = "Şeker", Miktar = 6, Birim = "ADET", BFiyat = 50, KdvOran = 20 },
            },
            new List<TeklifSart> { new() { TanimId = sart, Metin = "Teklif 15 gün geçerlidir.", Sira = 1 }, new() { Metin = "Teslimat 3 iş günü.", Sira = 2 } });
        // TTutar is 4 × 100 + 6 × 50 = 700, plus 20 % VAT of 140, giving 840.
        var t = TeklifServis.Listele(DateTime.Today, DateTime.Today).Single(x => x.TeklifId == id);
        Assert.Equal(840m, t.TTutar);

        // TeklifListForm "Yazdır": belgenin şartlar metni ve toplamı.
        var belge = (RaporVeriKaynak)typeof(TeklifListForm).GetMethod("BelgeKaynagiOlustur", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { t })!;
        // The private static builder prints the conditions numbered by Sira and joined with a
        // newline, and copies the offer total.
        Assert.Equal(("1. Teklif 15 gün geçerlidir.\n2. Teslimat 3 iş günü.", 840m), ((string)belge.BaslikSatir!["SARTLARMETNI"], (decimal)belge.BaslikSatir["GTOPLAM"]));

        // "Faturaya Aktar": fatura kartı tekliften dolar, kaydedilir, teklif işaretlenir.
        using var kart = new FaturaKartForm(true, teklifKaynak: new TeklifFaturaKaynak(t, TeklifServis.Satirlar(id)));
        Assert.True(Kayit.KartKaydet(kart, ("_fatno", "SF-TK1")).Kaydedildi);
        TeklifServis.FaturayaAktarildiIsaretle(id, kart.SonFatId);

        Assert.Equal((ay, 840m), (FaturaServis.Getir(kart.SonFatId)!.HesapId, FaturaServis.Getir(kart.SonFatId)!.GToplam));
        // Stock drops by the offer quantities: 10 − 4 = 6 tea and 10 − 6 = 4 sugar. The customer
        // carries the full 840.
        Assert.Equal((6m, 4m, 840m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(seker), CariServis.AdVeBakiye(ay).Bakiye));
        Assert.Equal((true, kart.SonFatId), (TeklifServis.Listele(DateTime.Today, DateTime.Today).Single(x => x.TeklifId == id).FtKesildi, TeklifServis.Listele(DateTime.Today, DateTime.Today).Single(x => x.TeklifId == id).FatId));
    }

    [Fact]
    public void MuhasebeDashboardVeRaporlarVeriyleTutar()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int ay = Kayit.Cari("Ay Market"), toptan = Kayit.Cari("Toptan Ltd", 320), banka = Kayit.Cari("Ziraat", 102);
        int cay = Kayit.Stok(ortam, "Çay", "8690030", 100);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 20));
        void Fatura(int fisTur, int hesap, decimal adet, decimal fiyat)
        {
            // Each invoice has a single tea line at 20 % VAT and is dated 40 days back, which
            // drives the overdue figures and the aging bucket.
            var k = new List<FaturaKalem> { new() { StokId = cay, Barkod = "8690030", Kodu = "8690030", Adi = "Çay", Adet = adet, BFiyat = fiyat, KdvOran = 20 } };
            FaturaServis.Ekle(new FaturaBaslik
            {
                Tur = FaturaServis.SatisTuru(fisTur) ? -1 : 1, FisTurId = fisTur, HesapId = hesap, FatNo = "F" + fisTur, SubeId = ortam.SubeId,
                DepoId = ortam.DepoId, Tarih = DateTime.Today.AddDays(-40), Kdv = k.Sum(x => x.KdvTutar), GToplam = k.Sum(x => x.Net + x.KdvTutar),
            }, k);
        }
        Fatura(52, ay, 4, 100);      // 480, 40 gün önce
        Fatura(51, toptan, 7, 60);   // 504
        // Today's 200 collection moves money from the customer into the bank.
        FisServis.FisEkle(ay, banka, 3, "Bankaya Tahsilat", DateTime.Today, "T1", "Havale", "TL", 1, 200, 200);

        using var pano = new MuhasebeDashboardForm();
        // The form is shown and its message queue pumped so the load logic fills the KPI cards
        // before they are read.
        pano.Show();
        Application.DoEvents();
        string Kpi(string alan)
        {
            // Each KPI is a private card field on the dashboard, and the displayed text sits in
            // that card's private _deger field.
            object kart = typeof(MuhasebeDashboardForm).GetField(alan, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pano)!;
            return (string)kart.GetType().GetField("_deger", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(kart)!;
        }
        // Receivable 480 − 200 = 280, payable 504, net 280 − 504 = −224. The overdue pair equals
        // the totals because both invoices are 40 days old. Bank holds 200 and cash 0. The text
        // uses comma decimals and the lira sign.
        Assert.Equal(new[] { "280,00 ₺", "504,00 ₺", "-224,00 ₺", "280,00 ₺", "504,00 ₺", "200,00 ₺", "0,00 ₺" },
            new[] { "_kAlacak", "_kBorc", "_kNet", "_kAlacakGecmis", "_kBorcGecmis", "_kBanka", "_kKasa" }.Select(Kpi));

        // Yaşlandırma: vade = fatura tarihi + hesabın vade günü (0) → 40 gün gecikmiş; tahsilat en eski borcu kapatır.
        var yas = CariYaslandirmaServis.Listele(DateTime.Today).ToDictionary(x => x.HesapId, x => (x.Gun31_60, x.Toplam));
        // Forty days overdue lands in the 31–60 bucket. The customer's collection has already
        // reduced its open amount to 280.
        Assert.Equal(((280m, 280m), (504m, 504m)), (yas[ay], yas[toptan]));
        // Mizan (Hesap Bakiye Raporu).
        var mizan = CariServis.MizanListele(DateTime.Today.AddDays(-60), DateTime.Today).ToDictionary(x => x.HesapId, x => (x.DonemBorc, x.DonemAlacak, x.KalanBakiye));
        // The period starts 60 days back, so it covers the invoices. Customer: debit 480, credit
        // 200, balance 280. Supplier: credit 504, balance −504. Bank: debit 200.
        Assert.Equal(((480m, 200m, 280m), (0m, 504m, -504m), (200m, 0m, 200m)), (mizan[ay], mizan[toptan], mizan[banka]));
    }

    /// <summary>
    /// Called without an argument, CallerFilePath fills in this source file's path at compile time,
    /// which gives the mail test a starting point to search upward from.
    /// </summary>
    static string BuDosya([System.Runtime.CompilerServices.CallerFilePath] string yol = "") => yol;
}
