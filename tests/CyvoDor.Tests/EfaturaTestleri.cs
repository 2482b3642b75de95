/*
 * Runs the e-invoice flow end to end against a local web-service process. The static constructor
 * prepares the central database and starts that process with a shell script. Each test builds a
 * firm, points its branch's SUBELER addresses at the local port, issues an invoice with
 * FaturaServis and sends it with EfaturaServis. The tests then read the UBL XML the service stored
 * under Veri and the states written back to FATURADETAY. A buyer found in the registered-user list
 * gets an e-Fatura, and any other buyer gets an e-Arşiv invoice.
 */
using System.Diagnostics;
using System.Xml.Linq;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// e-Fatura / e-Arşiv: şube SUBELER adresleriyle İzibiz stand-in'ine (stubs/Izibiz) bağlanır; fatura
/// programın kendi koduyla (FaturaServis → EfaturaServis → UblFaturaOlustur → IzibizClient) gönderilir
/// ve stand-in'in aldığı UBL okunur.
/// </summary>
public class EfaturaTestleri : IDisposable
{
    /// <summary>
    /// The script is started on this port and the WSDL addresses written by SubeKur point at it.
    /// </summary>
    const int Port = 18095;
    /// <summary>
    /// The service's data folder: tests write the user list and inbound invoices into it and read
    /// sent invoices from its giden subfolder.
    /// </summary>
    static readonly string Veri = Path.Combine(Path.GetTempPath(), "cyvodor-izibiz-test");
    static readonly string Adres = "http://127.0.0.1:" + Port;

    /// <summary>
    /// Runs once before the class is first used. The central database and its schema must exist
    /// first, because the registered-company table lives there.
    /// </summary>
    static EfaturaTestleri()
    {
        YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), Config.Merkez.Database, "sa", "");
        YerelKurulumServis.SemaKur(DbBaglanti.MerkezDizesi());   // EFATURA_FIRMA merkezdedir
        // Walks up from this source file's folder until it reaches the one that contains the start
        // script.
        var dizin = new DirectoryInfo(Path.GetDirectoryName(BuDosya())!);
        while (dizin != null && !File.Exists(Path.Combine(dizin.FullName, "stubs", "Izibiz", "baslat.sh"))) dizin = dizin.Parent;
        using var p = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(dizin!.FullName, "stubs", "Izibiz", "baslat.sh")}\" {Port} \"{Veri}\"")
            { UseShellExecute = false })!;
        // The class cannot initialise unless the script exits with code 0.
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// CallerFilePath fills in this file's path at build time, so the search above does not depend
    /// on the working directory.
    /// </summary>
    static string BuDosya([System.Runtime.CompilerServices.CallerFilePath] string yol = "") => yol;

    public void Dispose() => Auth.Oturum.Bitir();

    /// <summary>
    /// Gives 10 digits: a 9 followed by a random 9-digit number. A fresh value per call keeps tests
    /// from meeting each other's rows in the shared central table.
    /// </summary>
    static string RastgeleVkn() => "9" + new Random().Next(100000000, 999999999);

    /// <summary>Şubeyi e-fatura için kurar: VKN, unvan ve üç WSDL adresi stand-in'e.</summary>
    static void SubeKur(FirmaOrtami o, string subeVkn) =>
        SpHelper.SorguCalistir(o.Dize,
            @"UPDATE SUBELER SET SUBEVDNO=@V, SUBEVD='Kadıköy', YAZUNVANI='Test Gıda A.Ş.', ADRES1='Moda Cad. 1', SUBEIL='İstanbul',
                SUBEILCE='Kadıköy', EFATURA_AUTWSDL=@A, EFATURA_WSDL=@E, EARSIV_WSDL=@R, EFATURA_KULLANICI='testkul',
                EFATURA_PAROLA='gizli', EARSIV_KULLANICI='testkul', EARSIV_PAROLA='gizli', EFATURA_PREFIKS='CYV',
                EARSIV_PREFIKS='CYA', EFATURA_PKUTUSU='urn:mail:defaultgb@testgida' WHERE SUBEID=@S",
            ("@V", subeVkn), ("@A", Adres + "/AuthenticationWS?wsdl"), ("@E", Adres + "/EInvoiceWS?wsdl"),
            ("@R", Adres + "/EIArchiveWS/EFaturaArchive?wsdl"), ("@S", o.SubeId));

    /// <summary>
    /// Makes a two-line sales invoice for a new account, putting the account id into the barcodes
    /// so repeated calls stay unique. Çay is 3 × 100 = 300 with 20% KDV = 60, and Şeker is 2 × 50 =
    /// 100 with 10% KDV = 10. The grand total is 400 + 70 = 470, the PayableAmount checked later.
    /// </summary>
    static int FaturaKes(FirmaOrtami o, string unvan, string vkn)
    {
        int cari = Kayit.Cari(unvan);
        string ek = cari.ToString();
        int cay = Kayit.Stok(o, "Çay", "86900" + ek, 100), seker = Kayit.Stok(o, "Şeker", "86901" + ek, 50);
        var kalemler = new List<FaturaKalem>
        {
            new() { StokId = cay, Barkod = "86900" + ek, Kodu = "86900" + ek, Adi = "Çay", Birim = "ADET", Adet = 3, BFiyat = 100, KdvOran = 20 },
            new() { StokId = seker, Barkod = "86901" + ek, Kodu = "86901" + ek, Adi = "Şeker", Birim = "KG", Adet = 2, BFiyat = 50, KdvOran = 10 },
        };
        decimal kdv = kalemler.Sum(k => k.KdvTutar);
        return FaturaServis.Ekle(new FaturaBaslik
        {
            Tur = -1, FisTurId = 52, FisTurAdi = "Satış Faturası", HesapId = cari, Unvani = unvan, VdNo = vkn, Vd = "Moda",
            Adres1 = "Bağdat Cad. 5", FatNo = "F" + cari, SubeId = o.SubeId, DepoId = o.DepoId,
            Kdv = kdv, GToplam = kalemler.Sum(k => k.Net) + kdv,
        }, kalemler);
    }

    /// <summary>
    /// Loads the XML the service stored for a sent invoice's uuid.
    /// </summary>
    static XElement Alinan(string uuid) => XElement.Load(Path.Combine(Veri, "giden", uuid + ".xml"));
    /// <summary>
    /// Matches on local names so UBL namespaces can be ignored.
    /// </summary>
    static List<string> Ad(XElement x, string ad) => x.Descendants().Where(e => e.Name.LocalName == ad).Select(e => e.Value).ToList();

    [Fact]
    public void EfaturaMukellefineEfaturaDigerineEarsivGiderDurumuSorgulanir()
    {
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        string subeVkn = RastgeleVkn(), aliciVkn = RastgeleVkn();
        SubeKur(o, subeVkn);

        // GİB listesinde kayıtlı alıcı: e-fatura kullanıcı sorgusu stand-in'den gelir, yerel etikete kaydedilir.
        File.WriteAllText(Path.Combine(Veri, "kullanicilar.xml"),
            $"<USER_LIST><USER><IDENTIFIER>{aliciVkn}</IDENTIFIER><ALIAS>urn:mail:defaultpk@aymarket</ALIAS>" +
            "<TITLE>AY MARKET LTD</TITLE><TYPE>OZEL</TYPE><REGISTER_TIME>2020-01-02T00:00:00</REGISTER_TIME></USER></USER_LIST>");
        // The lookup reads the kullanicilar.xml written above. Kaydet stores the result locally,
        // and PkOku then finds the alias without the service.
        var gib = EfaturaFirmaServis.GibdenSorgula(aliciVkn);
        Assert.Equal((true, aliciVkn, "urn:mail:defaultpk@aymarket"), (gib.Bulundu, gib.Vdno, gib.Kodu));
        EfaturaFirmaServis.Kaydet(new EfaturaFirmaKaydi { Vdno = gib.Vdno!, Kodu = gib.Kodu!, Unvani = gib.Unvani!, Tipi = gib.Tipi! });
        Assert.Equal((true, "urn:mail:defaultpk@aymarket"), EfaturaFirmaServis.PkOku(aliciVkn));

        // e-Fatura: iki satırlı satış faturası.
        int fat1 = FaturaKes(o, "Ay Market", aliciVkn);
        // The buyer is registered, so this goes as e-Fatura with state 1. The number is the CYV
        // prefix, the year and a nine-digit counter that starts at 1.
        var g1 = EfaturaServis.Gonder(fat1);
        Assert.Equal((1, $"CYV{DateTime.Today.Year}000000001"), (g1.EDevletDurum, g1.FatNo));
        var x1 = Alinan(g1.Uuid);
        Assert.Equal(new[] { "Çay", "Şeker" }, x1.Descendants().Where(e => e.Name.LocalName == "Item")
            .Select(i => i.Elements().First(e => e.Name.LocalName == "Name").Value).ToArray());
        // Checks ProfileID TEMELFATURA, the 470.00 total and a first-line quantity of 3. The
        // second line's KG unit must be written as unitCode KGM.
        Assert.Equal(("TEMELFATURA", "470.00", "3", "KGM"), (Ad(x1, "ProfileID")[0], Ad(x1, "PayableAmount")[0],
            Ad(x1, "InvoicedQuantity")[0], x1.Descendants().Where(e => e.Name.LocalName == "InvoicedQuantity").ElementAt(1).Attribute("unitCode")!.Value));
        Assert.Contains(subeVkn, Ad(x1, "ID"));
        Assert.Contains(aliciVkn, Ad(x1, "ID"));
        // State 6 with SUCCEED comes from the status query and is also stored, as the FATURADETAY
        // query at the end shows.
        Assert.Equal((6, "SUCCEED"), EfaturaServis.DurumSorgula(fat1));
        // Sending an invoice that was already sent throws.
        Assert.Throws<InvalidOperationException>(() => EfaturaServis.Gonder(fat1));   // ikinci kez gönderilmez

        // e-Arşiv: listede olmayan alıcı (TCKN).
        int fat2 = FaturaKes(o, "Ali Veli", "12345678901");
        // The TCKN buyer is not in the list, so this goes as e-Arşiv with state 2 and the CYA
        // prefix. That prefix has its own counter starting at 1, and the buyer's first name goes
        // into FirstName.
        var g2 = EfaturaServis.Gonder(fat2);
        Assert.Equal((2, $"CYA{DateTime.Today.Year}000000001"), (g2.EDevletDurum, g2.FatNo));
        var x2 = Alinan(g2.Uuid);
        Assert.Equal(("EARSIVFATURA", 2, "Ali"), (Ad(x2, "ProfileID")[0], Ad(x2, "InvoiceLine").Count, Ad(x2, "FirstName")[0]));
        Assert.Equal((6, "SUCCEED"), EfaturaServis.DurumSorgula(fat2));
        Assert.Equal(new[] { 6, 6 }, SpHelper.SorguTablo(o.Dize, "SELECT EFATURADURUM FROM FATURADETAY WHERE FATID IN (@A,@B) ORDER BY FATID",
            ("@A", fat1), ("@B", fat2)).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray());
    }

    [Fact]
    public void GelenFaturalarListelenirVeOkunur()
    {
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        SubeKur(o, RastgeleVkn());
        // Başka bir firmanın bize kestiği fatura, gelen kutusuna bırakılır (UBL'i programın kendi üreticisi yapar).
        string saticiVkn = RastgeleVkn(), uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        // An inbound invoice is built with the program's own UBL builder and dropped into gelen.
        // Its total is 10 KG × 20 = 200 plus 10% KDV, which gives 220.
        var satici = new SubeEfaturaBilgi { SubeVdNo = saticiVkn, YazUnvani = "Toptancı Ltd", Adres1 = "Sanayi 3", SubeIl = "Bursa", SubeVd = "Nilüfer" };
        var kalem = new List<FaturaKalem> { new() { Adi = "Un", Birim = "KG", Adet = 10, BFiyat = 20, KdvOran = 10 } };
        string xml = UblFaturaOlustur.Uret(new FaturaBaslik { Tarih = DateTime.Today, Unvani = "Test Gıda", VdNo = "1111111111", Doviz = "TL" },
            kalem, satici, "TOP2025000000044", uuid, 0, null, false, "");
        File.WriteAllText(Path.Combine(Veri, "gelen", uuid + ".xml"), xml);

        // The listing window runs from yesterday through today, which includes the invoice dated
        // today.
        var liste = EfaturaServis.GelenListele(o.SubeId, DateTime.Today.AddDays(-1), DateTime.Today);
        var g = Assert.Single(liste, x => x.Uuid == uuid);
        Assert.Equal(("TOP2025000000044", saticiVkn, "Toptancı Ltd", 220m, false), (g.EFatNo, g.SaticiVkn, g.SaticiAdi, g.Toplam, g.IceriAlindi));
        var bilgi = EfaturaServis.GelenFaturaOku(uuid);
        Assert.Equal(("Toptancı Ltd", saticiVkn, "Nilüfer"), (bilgi.SaticiUnvan, bilgi.SaticiVkn, bilgi.SaticiVd));

        // İçeri alma: alış faturası olur, satırın KDV oranı UBL'den gelir.
        int fatId = EfaturaServis.GelenIceriAl(uuid, Kayit.Cari("Toptancı Ltd", 320), 51, "Alış Faturası");
        var satir = Assert.Single(FaturaServis.Satirlar(fatId));
        Assert.Equal((1, 220m, "Un", 10m, 10m), (FaturaServis.Getir(fatId)!.Tur, FaturaServis.Getir(fatId)!.GToplam, satir.Aciklama, satir.Adet, satir.KdvOran));
        Assert.True(EfaturaServis.GelenListele(o.SubeId, DateTime.Today.AddDays(-1), DateTime.Today).Single(x => x.Uuid == uuid).IceriAlindi);
    }

    [Fact]
    public void VergiNumarasiEksikGonderimReddedilir()
    {
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        SubeKur(o, "");   // şubenin VKN'si girilmemiş
        // Blank input is rejected with its own message before any service call.
        Assert.Equal("Önce VKN/TCKN girin.", Assert.ThrowsAny<Exception>(() => EfaturaFirmaServis.GibdenSorgula(" ")).Message);
        Assert.Equal("VKN/TCKN boş olamaz.", Assert.ThrowsAny<Exception>(() => EfaturaFirmaServis.Kaydet(new EfaturaFirmaKaydi { Vdno = "  " })).Message);

        int fat = FaturaKes(o, "Ali Veli", "12345678901");
        // The send fails with a message naming the missing seller VKN/TCKN.
        var hata = Assert.Throws<IzibizHata>(() => EfaturaServis.Gonder(fat));
        Assert.Contains("Satıcı VKN/TCKN", hata.Message);
        // Gönderilmeyen fatura işaretlenmez, numara sayacı geri alınır.
        Assert.Null(SpHelper.Skaler(o.Dize, "SELECT EFATURADURUM FROM FATURADETAY WHERE FATID=@F AND EFATURADURUM>=4", ("@F", fat)));
        Assert.Equal(0, Convert.ToInt32(SpHelper.Skaler(o.Dize, "SELECT ISNULL(MAX(SIRANO),0) FROM SAYACLAR WHERE TABLENAME LIKE '%EARSIV%'")));
    }
}
