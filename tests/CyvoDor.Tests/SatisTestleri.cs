/*
 * Tests for the retail sale path of SatisServis, and for the reports, cash desk, held receipts,
 * exchange rates, scale files, balance requests and key groups that read what a sale writes. Most
 * tests first build a firm, open a cashier session and stock tea (priced 120) and water (priced
 * 10) into the depot with 10 and 24 units, through FirmaOrtami and Kayit. They then fill a basket
 * with Satir, save it with SatisKaydet, and record its payments with OdemeKaydet, either directly
 * or through the Sat helper. Each test then checks the stored receipt, payments, VAT, stock
 * balances or report totals. The session is ended after every test in Dispose.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Perakende satış: SatisForm'un fişi kaydettiği servis yolu (SatisServis).</summary>
public class SatisTestleri : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it afterwards, so the session a
    /// test opened is ended here and the next test starts without one.
    /// </summary>
    public void Dispose() => Auth.Oturum.Bitir();

    /// <summary>SatisForm.SepeteEkle'nin sepete koyduğu satır: KDV kartın satış KDV'si.</summary>
    static SepetSatir Satir(StokBilgi s, decimal miktar, bool aramadan = false)
    {
        // Copies the card's identity, unit, sale VAT and all three price levels onto the line, so
        // the line can be priced without another lookup.
        var satir = new SepetSatir { StokId = s.StokId, Adi = s.Adi, Barkod = s.Barkod, Birim = s.Birim, Miktar = miktar,
            Kdv = s.SatisKdv, SFiyat1 = s.SFiyat1, SFiyat2 = s.SFiyat2, SFiyat3 = s.SFiyat3 };
        // The tests rely on the line carrying the card's first price after this call: tea at 120
        // and water at 10.
        satir.KademeUygula(1);
        return satir;
    }

    [Fact]
    public void NakitSatisFisVeStokHareketiYazar()
    {
        var ortam = new FirmaOrtami(277);
        // SatisServis calls below take no firm argument, so the cashier session must be opened
        // before any of them.
        ortam.OturumAc(ortam.KullaniciEkle("KASA1", "1", true));
        int cay = Kayit.Stok(ortam, "Çay", "8690040", 120), su = Kayit.Stok(ortam, "Su", "8690041", 10);
        // Opening stock is 10 tea and 24 water; the balance assertions below are measured from
        // these counts.
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (su, 24));

        // Basket total is 2 × 120 + 6 × 10 = 300. One line is found by barcode and one by name
        // search.
        var sepet = new List<SepetSatir>
        {
            Satir(SatisServis.BarkodAra("8690040")!, 2, aramadan: false),
            Satir(SatisServis.StokAra("Su").Single(), 6, aramadan: true),
        };
        decimal net = sepet.Sum(s => s.Net);
        // Argument order, as in Sat below: net, gross, sale type, cash, card, open account,
        // discount rate, discount amount, account. The whole net is passed as cash here.
        int fisId = SatisServis.SatisKaydet(sepet, net, sepet.Sum(s => s.Brut), 1, net, 0, 0, 0, 0, 0, 1);
        // Payments are stored against the receipt id that SatisKaydet returned, so the receipt
        // must be saved first.
        SatisServis.OdemeKaydet(fisId, new[] { new SatisOdemeRow(1, "Nakit", net, 1m, "TL", 0, "Tahsilat") });

        var fis = SatisServis.SonFisler(5).Single();
        Assert.Equal((fisId, 300m, 300m, 2), (fis.DepoFisId, fis.Tutar, fis.Nakit, fis.KalemAdedi));
        Assert.Equal(new[] { ("Nakit", 300m, "TL") }, SatisServis.FisOdemeleri(fisId, 0, 0, 0));
        // Both lines carry a VAT rate of 20 taken from the stock cards in Satir.
        Assert.Equal(new[] { 20m, 20m }, SatisServis.FisKalemleri(fisId).Select(k => k.KdvOran));
        // Stock drops by the sold quantities: 10 − 2 = 8 tea and 24 − 6 = 18 water.
        Assert.Equal((8m, 18m), (DepoFisServis.Bakiye(cay), DepoFisServis.Bakiye(su)));
    }

    [Fact]
    public void BosSepetVeCarisizAcikSatisReddedilir()
    {
        var ortam = new FirmaOrtami(277);
        ortam.OturumAc(ortam.KullaniciEkle("KASA1", "1", true));
        // Water is carded but never entered into the depot, so its balance is 0.
        int su = Kayit.Stok(ortam, "Su", "8690041", 10);

        // An empty basket is rejected with a message starting "Sepet boş".
        Assert.StartsWith("Sepet boş", Assert.ThrowsAny<Exception>(() =>
            SatisServis.SatisKaydet(new List<SepetSatir>(), 0, 0, 1, 0, 0, 0, 0, 0, 0, 1)).Message);
        var sepet = new List<SepetSatir> { Satir(SatisServis.BarkodAra("8690041")!, 1, false) };
        // Sale type 3 with an open-account amount of 10 but account 0 is rejected.
        Assert.Equal("Açık hesap satışı için cari seçilmedi.", Assert.ThrowsAny<Exception>(() =>
            SatisServis.SatisKaydet(sepet, 10, 10, 3, 0, 0, 10, 0, 0, 0, 1)).Message);
        // Neither rejected call leaves a receipt or a stock movement behind.
        Assert.Empty(SatisServis.SonFisler(5));
        Assert.Equal(0m, DepoFisServis.Bakiye(su));
    }

    /// <summary>Satış ekranının ödeme penceresi gibi kaydeder: sepet + ödeme satırları.</summary>
    static int Sat(List<SepetSatir> sepet, int tip, decimal nakit, decimal kart, decimal acik, int cari = 0, decimal indOran = 0, decimal indTutar = 0)
    {
        // Gross is the sum of line nets and the fiscal discount is taken off it, e.g. 130 − 20 =
        // 110.
        decimal brut = sepet.Sum(s => s.Net), net = brut - indTutar;
        int id = SatisServis.SatisKaydet(sepet, net, brut, tip, nakit, kart, acik, indOran, indTutar, cari, 1);
        var odeme = new List<SatisOdemeRow>();
        // One payment row is added per non-zero amount. Only the open-account row carries the
        // account id.
        if (nakit > 0) odeme.Add(new(1, "Nakit", nakit, 1m, "TL", 0, "Tahsilat"));
        if (kart > 0) odeme.Add(new(2, "Kredi Kartı", kart, 1m, "TL", 0, "Tahsilat"));
        if (acik > 0) odeme.Add(new(3, "Açık Hesap", acik, 1m, "TL", cari, "Tahsilat"));
        SatisServis.OdemeKaydet(id, odeme);
        return id;
    }

    /// <summary>
    /// Shared setup: a cashier session, tea at 120 and water at 10, with 10 and 24 units in the
    /// depot.
    /// </summary>
    static FirmaOrtami Ortam(out int cay, out int su)
    {
        var ortam = new FirmaOrtami(277);
        ortam.OturumAc(ortam.KullaniciEkle("KASA1", "1", true));
        cay = Kayit.Stok(ortam, "Çay", "8690040", 120);
        su = Kayit.Stok(ortam, "Su", "8690041", 10);
        Kayit.Gir(ortam, ortam.DepoId, (cay, 10), (su, 24));
        return ortam;
    }

    [Fact]
    public void KartParcaliVeSecilenCariyeAcikSatis()
    {
        Ortam(out _, out _);
        int cari = Kayit.Cari("Veli Bakkal");
        // In these calls type 2 is paid fully by card (120), type 4 is split 50 cash + 70 card,
        // and type 3 puts 3 × 10 = 30 on the chosen account.
        Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1) }, 2, 0, 120, 0);
        Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1) }, 4, 50, 70, 0);
        int acik = Sat(new() { Satir(SatisServis.BarkodAra("8690041")!, 3) }, 3, 0, 0, 30, cari);

        // SonFisler returns the newest receipt first, so the open-account sale comes before the
        // two earlier ones.
        Assert.Equal(new[] { (0m, 0m, 30m, cari), (50m, 70m, 0m, 0), (0m, 120m, 0m, 0) },
            SatisServis.SonFisler(5).Select(f => (f.Nakit, f.Karti, f.Acik, f.CariId)));
        Assert.Equal(new[] { ("Açık Hesap", 30m, "TL") }, SatisServis.FisOdemeleri(acik, 0, 0, 30));
        // The account's balance equals the 30 charged to it.
        Assert.Equal(30m, CariServis.AdVeBakiye(cari).Bakiye);
    }

    [Fact]
    public void BekletilenFisCagrilirVeSatisRaporlarinaGirmez()
    {
        Ortam(out int cay, out int su);
        Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1), Satir(SatisServis.BarkodAra("8690041")!, 2) }, 1, 140, 0, 0);
        // A held basket of 5 water with amount 50 is stored apart from completed sales.
        int bekleyen = SatisServis.Beklet(new() { Satir(SatisServis.BarkodAra("8690041")!, 5) }, 50);

        var dash = RaporServis.SatisOzet(DateTime.Today, DateTime.Today);
        // Only the completed sale counts: 120 + 2 × 10 = 140, all of it cash.
        Assert.Equal((1, 140m, 140m), (dash.Ozet.FisAdedi, dash.Ozet.Net, dash.Ozet.Nakit));
        Assert.Equal(new[] { ("Su", 2m, 20m), ("Çay", 1m, 120m) },
            RaporServis.StokSatisRapor(DateTime.Today, DateTime.Today).OrderBy(r => r.NetToplam).Select(r => (r.StokAdi, r.Miktar, r.NetToplam)));
        Assert.Equal((1, 140m), (GunSonuServis.Rapor(DateTime.Today).Ozet.FisAdedi, GunSonuServis.Rapor(DateTime.Today).Ozet.Ciro));
        // 24 − 2 = 22; the 5 held waters do not move stock.
        Assert.Equal(22m, DepoFisServis.Bakiye(su));

        Assert.Equal((bekleyen, 1), (SatisServis.SonBekleyenId(), SatisServis.BeklemeListesi().Count));
        Assert.Equal(new[] { ("Su", 5m) }, SatisServis.BekleGetir(bekleyen).Select(s => (s.Adi, s.Miktar)));
        // A held receipt can be claimed only once. The second claim returns false and the hold
        // list is then empty.
        Assert.True(SatisServis.BekleSahiplen(bekleyen));
        Assert.False(SatisServis.BekleSahiplen(bekleyen));
        Assert.Empty(SatisServis.BeklemeListesi());
    }

    [Fact]
    public void FisIndirimiLimitleSinirlanirVeFiseYazilir()
    {
        Ortam(out _, out _);
        // Rate mode: 10% of 135 is 13.5, leaving 121.5.
        Assert.Equal((121.5m, 13.5m, 10m), FisIndirimDialog.Hesapla("oran", 10, 135, 0));
        // Target-total mode asks for 150 out of 200 (25% off), but the limit of 10% caps the
        // discount at 20, leaving 180.
        Assert.Equal((180m, 20m, 10m), FisIndirimDialog.Hesapla("son", 150, 200, 10));
        // Amount mode takes 20 off 130; the rate is derived by Hesapla.
        var (net, ind, oran) = FisIndirimDialog.Hesapla("tutar", 20, 130, 0);
        // Tea 120 + water 10 = 130 gross; with the 20 discount the saved receipt total is 110.
        int id = Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1), Satir(SatisServis.BarkodAra("8690041")!, 1) }, 1, net, 0, 0, 0, oran, ind);
        var fis = SatisServis.SonFisler(1).Single();
        Assert.Equal((id, 110m), (fis.DepoFisId, fis.Tutar));
    }

    [Fact]
    public void IptalEdilenFisListedenCikarStokGeriDoner()
    {
        Ortam(out int cay, out _);
        // Selling 2 tea drops the balance from 10 to 8.
        int id = Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 2) }, 1, 240, 0, 0);
        Assert.Equal(8m, DepoFisServis.Bakiye(cay));
        // Cancelling removes the receipt from the list, restores tea to 10 and leaves the day's
        // report net at 0.
        Assert.True(SatisServis.FisIptal(id));
        Assert.Empty(SatisServis.SonFisler(5));
        Assert.Equal(10m, DepoFisServis.Bakiye(cay));
        Assert.Equal(0m, RaporServis.SatisOzet(DateTime.Today, DateTime.Today).Ozet.Net);
    }

    [Fact]
    public void YazarkasaAcikkenSatisCihazdanGecerFisNoKaydaYazilir()
    {
        Ortam(out _, out _);
        // xunit gölge kopyasındaki CyvoDor.exe'nin yanında da yazarkasa kütüphanesi (stubs/Inpos) olsun.
        string kutuphane = Path.Combine(Path.GetDirectoryName(typeof(Yazarkasa).Assembly.Location)!, "libinposext.so");
        // The library is placed beside the loaded assembly, because under shadow copying that
        // folder is not the test output folder.
        if (!File.Exists(kutuphane)) File.Copy(Path.Combine(AppContext.BaseDirectory, "libinposext.so"), kutuphane);
        var ayarlar = new[] { "EcrAktif", "EcrIp", "EcrPort", "EcrSicil" };
        // Current values of the four device settings are saved so the finally block can restore
        // them.
        var eski = ayarlar.Select(Ayarlar.Al).ToArray();
        try
        {
            Ayarlar.Yaz("EcrAktif", "1"); Ayarlar.Yaz("EcrIp", "127.0.0.1"); Ayarlar.Yaz("EcrPort", "4242"); Ayarlar.Yaz("EcrSicil", "AB0000000001");
            // Sifirla is called after the settings change so that Aktif reflects the new values.
            Yazarkasa.Sifirla();
            Assert.True(Yazarkasa.Aktif);
            // Amounts are in kuruş: 12000 is the 120 tea price.
            var kalem = new EcrSatisKalem { Ad = "Çay", BirimKurus = 12000, MiktarMilli = 1000, Section = 1, Birim = EcrBirim.Quantity };
            var sonuc = Yazarkasa.Saglayici.NakitSat(new[] { kalem }, 0, 12000, "Kasiyer");
            Assert.True(sonuc.Basarili, sonuc.HataMesaj);
            Assert.Equal(12000, sonuc.ToplamKurus);
            int id = Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1) }, 1, 120, 0, 0);
            // The device receipt number is written onto the sale record. This lets the
            // official-only report include the 120 sale.
            SatisServis.OkcFisNoYaz(id, sonuc.FisNo);
            Assert.Equal(sonuc.FisNo.ToString(), SpHelper.Skaler("SELECT OKCFISNO FROM TUKETIMFIS WHERE DEPOFISID=@D", ("@D", id))?.ToString());
            Assert.Equal(120m, RaporServis.SatisOzet(DateTime.Today, DateTime.Today, sadeceResmi: true).Ozet.Net);
        }
        finally
        {
            // Settings that did not exist before are deleted rather than written back as empty.
            // The device is then reset again.
            for (int i = 0; i < ayarlar.Length; i++) if (eski[i] == null) Ayarlar.Sil(ayarlar[i]); else Ayarlar.Yaz(ayarlar[i], eski[i]!);
            Yazarkasa.Sifirla();
        }
    }

    [Fact]
    public void KasaTeslimVeGunSonuPostalanir()
    {
        Ortam(out _, out _);
        Sat(new() { Satir(SatisServis.BarkodAra("8690040")!, 1) }, 1, 120, 0, 0);
        // The cash sale of 120 is the whole cash total.
        Assert.Equal(120m, KasaServis.Toplam(DateTime.Now));
        // A handover of 115 with −5 shortage accounts for the full 120, so the remaining total is
        // 0.
        KasaServis.TeslimEkle("KASA1", 115, -5, 0, DateTime.Now);
        Assert.Equal(0m, KasaServis.Toplam(DateTime.Now));
        Assert.Equal((115m, -5m), KasaServis.TeslimListe(DateTime.Today, DateTime.Today).Select(t => (t.TlTutar, t.AcikFazla)).Single());

        // Closing the day moves the working date to tomorrow. Undoing it returns today.
        Assert.Equal(DateTime.Today.AddDays(1), GunSonuServis.GunuKapat());
        Assert.Equal(DateTime.Today.AddDays(1), GunSonuServis.PtarihOku());
        Assert.Equal(DateTime.Today, GunSonuServis.GunuGeriAl());
    }

    [Fact]
    public void TcmbKurBelgesiCozulurVeKaydedilir()
    {
        Ortam(out _, out _);
        // JPY is quoted per 100 units and XDR has empty rates.
        const string xml = "<Tarih_Date><Currency CurrencyCode=\"USD\"><Unit>1</Unit><ForexBuying>42.5012</ForexBuying><ForexSelling>42.5778</ForexSelling></Currency>"
            + "<Currency CurrencyCode=\"JPY\"><Unit>100</Unit><ForexBuying>27.30</ForexBuying><ForexSelling>27.48</ForexSelling></Currency>"
            + "<Currency CurrencyCode=\"XDR\"><Unit>1</Unit><ForexBuying></ForexBuying><ForexSelling></ForexSelling></Currency></Tarih_Date>";
        var kurlar = TcmbKur.Coz(xml, "USD", "JPY", "XDR");
        // JPY rates are divided by its unit (27.30 / 100 = 0.273), and XDR, having no rates, is
        // left out of the result.
        Assert.Equal(new[] { ("JPY", 0.273m, 0.2748m), ("USD", 42.5012m, 42.5778m) }, kurlar.OrderBy(k => k.Key).Select(k => (k.Key, k.Value.Alis, k.Value.Satis)));
        // Only USD is parsed and saved, so only USD is read back for the day.
        SatisServis.KurKaydet(DateTime.Today, TcmbKur.Coz(xml, "USD"));
        Assert.Equal(new[] { ("USD", 42.5012m, 42.5778m) }, SatisServis.KurDetay(DateTime.Today));
    }

    [Fact]
    public void TeraziPluDosyasiIkiUrunleYazilir()
    {
        var ortam = Ortam(out _, out _);
        int grup = Kayit.Grup(ortam);
        // Only cards marked ETerazi appear in the scale table; tea and water from the setup are
        // not listed.
        StokKartServis.Ekle(new YeniStok { Adi = "Domates", Barkod = "2700101", GrupId = grup, SFiyat1 = 30, Birim = "KG", ETerazi = true, Pluno = "0101" });
        StokKartServis.Ekle(new YeniStok { Adi = "Elma", Barkod = "2700102", GrupId = grup, SFiyat1 = 25, Birim = "KG", ETerazi = true, Pluno = "0102" });
        var tablo = TeraziPluServis.Listele(TeraziTuru.Cas);
        // Column 4 holds the price × 100, e.g. 30 → 3000.
        Assert.Equal(new[] { ("0101", "Domates", 3000), ("0102", "Elma", 2500) },
            tablo.Rows.Cast<DataRow>().Select(r => (r[0].ToString(), r[2].ToString(), Convert.ToInt32(r[4]))));
        // A unique temporary folder keeps the output file separate. The old folder setting is kept
        // to be restored.
        string eski = Ayarlar.Al("TeraziPluKlasor") ?? "", klasor = Path.Combine(Path.GetTempPath(), "plu" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        try
        {
            Ayarlar.Yaz("TeraziPluKlasor", klasor);
            string dosya = TeraziPluServis.ExcelYaz(TeraziTuru.Cas, tablo);
            // The CAS file is written as CAS.xls in the configured folder and is not empty.
            Assert.Equal(Path.Combine(klasor, "CAS.xls"), dosya);
            Assert.True(new FileInfo(dosya).Length > 0);
        }
        finally { Ayarlar.Yaz("TeraziPluKlasor", eski); }
    }

    [Fact]
    public void BakiyeTalebiListelenirOnaylanirReddedilir()
    {
        var ortam = Ortam(out _, out _);
        int veli = Kayit.Cari("Zeynep Yılmaz");
        // The student card is a CARIKART row whose HESAPID points to the parent account.
        int ogr = ortam.Ekle("INSERT INTO CARIKART (FIRMAID, SUBEID, KODU, UNVANI, HESAPID, SIL) VALUES (@F, @S, 'OGR1', 'Ali Yılmaz', @H, 0)",
            ("@F", ortam.FirmaId), ("@S", ortam.SubeId), ("@H", veli));
        // Accounting receipt with status 1. Only the first request is linked to it; the second has
        // receipt 0.
        int fis = ortam.Ekle("INSERT INTO MUH_FIS (FIRMAID, SUBEID, FISNO, TARIH, FISDURUMID) VALUES (@F, @S, 'TV1', GETDATE(), 1)", ("@F", ortam.FirmaId), ("@S", ortam.SubeId));
        string ekle = "INSERT INTO TALVOVIA_BAKIYE_TALEP (FIRMAID, SUBEID, CARIID, HESAPID, FISID, TUTAR, NOTU, DURUM, TARIH) VALUES (@F, @S, @C, @H, @M, @T, '', 'Planlandi', GETDATE())";
        int t1 = ortam.Ekle(ekle, ("@F", ortam.FirmaId), ("@S", ortam.SubeId), ("@C", ogr), ("@H", veli), ("@M", fis), ("@T", 250m));
        int t2 = ortam.Ekle(ekle, ("@F", ortam.FirmaId), ("@S", ortam.SubeId), ("@C", ogr), ("@H", veli), ("@M", 0), ("@T", 100m));

        // The default listing returns both planned requests, ordered here by id.
        Assert.Equal(new[] { ("Ali Yılmaz", "Zeynep Yılmaz", 250m), ("Ali Yılmaz", "Zeynep Yılmaz", 100m) },
            KantinBakiyeTalepServis.Listele().OrderBy(t => t.TalepId).Select(t => (t.OgrenciAdi, t.VeliAdi, t.Tutar)));
        KantinBakiyeTalepServis.Onayla(t1);
        // A request can be approved only once; a second approval throws.
        Assert.Equal("Bu talep zaten işleme alınmış.", Assert.ThrowsAny<Exception>(() => KantinBakiyeTalepServis.Onayla(t1)).Message);
        KantinBakiyeTalepServis.Reddet(t2, "");
        // Approving the first request sets its linked accounting receipt to status 0 and writes a
        // cash row of 250 keyed by that receipt's id.
        Assert.Equal(0, Convert.ToInt32(SpHelper.Skaler("SELECT FISDURUMID FROM MUH_FIS WHERE FISID=@I", ("@I", fis))));
        Assert.Equal(250m, Convert.ToDecimal(SpHelper.Skaler("SELECT TLTUTAR FROM KASAMUH WHERE ENO=@E", ("@E", fis.ToString()))));
        Assert.Equal(new[] { t1 }, KantinBakiyeTalepServis.Listele("Onaylandi").Select(t => t.TalepId));
        Assert.Equal(new[] { t2 }, KantinBakiyeTalepServis.Listele("Reddedildi").Select(t => t.TalepId));
        // After one approval and one rejection, the default listing is empty; each request appears
        // only under its new status.
        Assert.Empty(KantinBakiyeTalepServis.Listele());
    }

    [Fact]
    public void TusGrubunaAtananUrunSatisEkranTuslarindaGorunur()
    {
        Ortam(out int cay, out int su);
        TusServis.GrupEkle("İçecekler", 1);
        var grup = TusServis.Gruplar().Single();
        // The new group's slots are read back so that products can be assigned to the first two.
        var yerler = TusServis.SlotlariGetir(grup.Id);
        TusServis.SlotAta(yerler[0].TusStokId, su, "8690041");
        TusServis.SlotAta(yerler[1].TusStokId, cay, "8690040");
        // Stoklar follows slot order: water in slot 0 comes before tea in slot 1.
        Assert.Equal(new[] { "Su", "Çay" }, TusServis.Stoklar(grup.Id).Select(s => s.Adi));
        // AtanmisStoklar maps a stock id to the name of the group it is assigned to.
        Assert.Equal("İçecekler", TusServis.AtanmisStoklar()[cay]);
    }
}
