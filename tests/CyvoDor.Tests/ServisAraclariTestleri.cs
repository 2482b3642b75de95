/*
 * Tests for service tools that work on the central database and on separate local databases. They
 * cover a dealer creating a firm, downloading and checking an update package from a local HTTP
 * listener, moving a firm's rows between central and local databases, running maintenance scripts,
 * and taking a backup. The static constructor creates the central database and its schema once,
 * before any test in the class runs. Random six-character suffixes keep codes unique in that
 * shared database.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Servis araçları: bayinin firma kurması (FirmaOlusturForm) ve sürüm paketinin indirilip denetlenmesi (GuncellemeDialog).</summary>
public class ServisAraclariTestleri : IDisposable
{
    /// <summary>
    /// Ends whatever session a test opened, since xUnit disposes each test's instance after it
    /// runs.
    /// </summary>
    public void Dispose() => Auth.Oturum.Bitir();

    static ServisAraclariTestleri()
    {
        // Runs once per class: the central database is created through the master connection and
        // then given its schema.
        YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), Config.Merkez.Database, "sa", "");
        YerelKurulumServis.SemaKur(DbBaglanti.MerkezDizesi());
    }

    [Fact]
    public void BayininKurduguFirmaPasifAcilir()
    {
        // Six hex characters from a new GUID, upper-cased, make the firm codes unique on every
        // run.
        string ek = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        int bayiId = Convert.ToInt32(SpHelper.Skaler(DbBaglanti.MerkezDizesi(),
            "INSERT INTO FIRMALAR (FIRMAKODU, UNVANI, AKTIF, DBTURU, BAYIMI) VALUES (@K, 'Bayi', 1, 1, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@K", "BAYI" + ek)));
        // DurumCoz reads the dealer row just inserted with BAYIMI = 1, after which Durum reports a
        // main dealer.
        BayiServis.DurumCoz("BAYI" + ek);
        Assert.True(BayiServis.Durum.AnaBayi);

        // FirmaOlusturForm.Kaydet'in çağrısı (ana bayi, şablonsuz bulut firma, bir yıllık üyelik).
        (int, int, int, int, int) Olustur(string kod) => BayiServis.Olustur(kod, "Yeni Müşteri", "Ali Veli", "05551234567",
            "ali@ornek.com", "Ankara", "Çankaya", bayiId, DateTime.Today.AddYears(1), "ADMIN", "1234", "Yönetici", 0);
        int firmaId = Olustur("YENI" + ek).Item1;   // form kodu ToUpperInvariant ile gönderir
        // The new firm keeps the code it was given, starts inactive (AKTIF 0) and is linked to the
        // creating dealer.
        Assert.Equal(("YENI" + ek, 0, bayiId), (
            Convert.ToString(SpHelper.Skaler(DbBaglanti.MerkezDizesi(), "SELECT FIRMAKODU FROM FIRMALAR WHERE FIRMAID=@F", ("@F", firmaId))),
            Convert.ToInt32(SpHelper.Skaler(DbBaglanti.MerkezDizesi(), "SELECT CAST(AKTIF AS INT) FROM FIRMALAR WHERE FIRMAID=@F", ("@F", firmaId))),
            Convert.ToInt32(SpHelper.Skaler(DbBaglanti.MerkezDizesi(), "SELECT BAYIID FROM FIRMALAR WHERE FIRMAID=@F", ("@F", firmaId)))));

        // Lisans denetimi: bayi etkinleştirene kadar yönetici doğru şifreyle de giremez.
        var giris = AuthService.GirisYap("YENI" + ek, "ADMIN", "1234");
        // Login fails even with the correct password, and the licence result reports login as
        // blocked.
        Assert.False(giris.Basarili);
        Assert.True(giris.Lisans?.GirisEngelli);

        // Reusing the same code is refused.
        Assert.Contains("zaten kullanılıyor", Assert.ThrowsAny<Exception>(() => Olustur("YENI" + ek)).Message);
        // After resolving the new, non-dealer firm, creating another firm is refused for lack of
        // dealer rights.
        BayiServis.DurumCoz("YENI" + ek);   // bayi olmayan firma başka firma kuramaz
        Assert.Contains("bayi yetkisi yok", Assert.ThrowsAny<Exception>(() => Olustur("BASKA" + ek)).Message);
    }

    [Fact]
    public void GuncellemePaketiIndirilirOzetiYanlisOlanReddedilir()
    {
        byte[] Zip(string ad)
        {
            using var bellek = new MemoryStream();
            // leaveOpen is true so the archive can be disposed, which completes the zip, while the
            // memory stream stays readable for ToArray.
            using (var zip = new ZipArchive(bellek, ZipArchiveMode.Create, true))
                using (var yaz = new StreamWriter(zip.CreateEntry(ad).Open())) yaz.Write("yeni sürüm");
            return bellek.ToArray();
        }
        // The first package holds the expected program file, and the second holds only an
        // unrelated file.
        var paketler = new Dictionary<string, byte[]> { ["/iyi.zip"] = Zip("CyvoDor.exe"), ["/bos.zip"] = Zip("benioku.txt") };
        // Binding a listener to port 0 gets a free port from the OS; it is released so
        // HttpListener can take it.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var sunucu = new HttpListener();
        sunucu.Prefixes.Add($"http://127.0.0.1:{port}/");
        sunucu.Start();
        // Serves each request by URL path from the dictionary. When the listener stops, GetContext
        // throws and the loop ends through the catch.
        _ = Task.Run(() =>
        {
            while (sunucu.IsListening)
            {
                try
                {
                    var ctx = sunucu.GetContext();
                    byte[] veri = paketler[ctx.Request.Url.AbsolutePath];
                    ctx.Response.ContentLength64 = veri.Length;
                    ctx.Response.OutputStream.Write(veri, 0, veri.Length);
                    ctx.Response.Close();
                }
                catch { return; }
            }
        });

        // SHA-256 as upper-case hex without dashes.
        string Ozet(byte[] b) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", ""); }
        // The async download is run on the thread pool and waited on so the synchronous test gets
        // the staging folder path.
        string Indir(string yol, string sha) =>
            Task.Run(() => GuncellemeServis.IndirVeAc(new SurumKaydi("9.1", $"http://127.0.0.1:{port}{yol}", sha, false, ""))).GetAwaiter().GetResult();

        // The correct hash is passed in lower case, so the check accepts hex in either case.
        string staging = Indir("/iyi.zip", Ozet(paketler["/iyi.zip"]).ToLowerInvariant());
        Assert.Equal("yeni sürüm", File.ReadAllText(Path.Combine(staging, "CyvoDor.exe")));
        Assert.StartsWith("İndirilen dosyanın SHA256 özeti beklenenle uyuşmuyor",
            Assert.Throws<InvalidOperationException>(() => Indir("/iyi.zip", Ozet(paketler["/bos.zip"]))).Message);
        // After the hash mismatch, the staging folder from the earlier good download no longer
        // exists.
        Assert.False(Directory.Exists(staging));
        // With no hash given, the package is opened, and a zip without the program file is
        // rejected.
        Assert.StartsWith("Zip içinde CyvoDor.exe bulunamadı",
            Assert.Throws<InvalidOperationException>(() => Indir("/bos.zip", "")).Message);
        sunucu.Stop();
    }

    [Fact]
    public void FirmaMerkezdenYereleVeGeriTasinirSayilarTutar()
    {
        // Bayinin bulut firması merkezde; yerel veritabanı programın kurulum koduyla kurulur, firma satırı aynı numarayla açılır.
        string merkez = DbBaglanti.MerkezDizesi(), kod = "TASI" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        // The firm starts in the central database with one stock row and one account row.
        int firma = Convert.ToInt32(SpHelper.Skaler(merkez,
            "INSERT INTO FIRMALAR (FIRMAKODU, UNVANI, AKTIF, DBTURU) VALUES (@K, 'Taşınan', 1, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", ("@K", kod)));
        SpHelper.SorguCalistir(merkez, "INSERT INTO STOK (FIRMAID, KODU, ADI, SFIYAT1) VALUES (@F, 'S1', 'Çay', 10)", ("@F", firma));
        SpHelper.SorguCalistir(merkez, "INSERT INTO MUH_HESAP (FIRMAID, KODU, UNVANI) VALUES (@F, '120.01', 'Ahmet')", ("@F", firma));
        string db = "CYVOTEST_" + kod;
        YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), db, "sa", "");
        string yerel = DbBaglanti.MerkezDizesi(db);
        YerelKurulumServis.SemaKur(yerel);
        // The local firm row is inserted with the same id by switching identity insert on for the
        // statement, and with DBTURU 0.
        SpHelper.SorguCalistir(yerel, "SET IDENTITY_INSERT FIRMALAR ON; INSERT INTO FIRMALAR (FIRMAID, FIRMAKODU, UNVANI, AKTIF, DBTURU) VALUES (@F, @K, 'Taşınan', 1, 0); SET IDENTITY_INSERT FIRMALAR OFF;",
            ("@F", firma), ("@K", kod));
        (int, int) Say(string tablo) => (Convert.ToInt32(SpHelper.Skaler(merkez, $"SELECT COUNT(*) FROM {tablo} WHERE FIRMAID=@F", ("@F", firma))),
            Convert.ToInt32(SpHelper.Skaler(yerel, $"SELECT COUNT(*) FROM {tablo} WHERE FIRMAID=@F", ("@F", firma))));

        // FirmaTasiForm: önizleme hatasızsa Aktar açılır (iki tarafta da olmayan tablo atlanır); kod uymazsa hiçbir şey yazılmaz.
        Assert.All(FirmaTasiServis.Onizle(merkez, yerel, firma), s => Assert.Null(s.Hata));
        // A wrong confirmation code stops the transfer with an exception.
        Assert.StartsWith("GÜVENLİK DURDURMASI", Assert.Throws<InvalidOperationException>(() => FirmaTasiServis.Aktar(merkez, yerel, firma, "BASKA", false, _ => { })).Message);
        FirmaTasiServis.Aktar(merkez, yerel, firma, kod, false, _ => { });                 // merkez → yerel
        // Central to local copies the single stock and account rows: each table has one row on
        // both sides.
        Assert.Equal(((1, 1), (1, 1)), (Say("STOK"), Say("MUH_HESAP")));
        SpHelper.SorguCalistir(yerel, "INSERT INTO STOK (FIRMAID, KODU, ADI, SFIYAT1) VALUES (@F, 'S2', 'Şeker', 20)", ("@F", firma));
        FirmaTasiServis.Aktar(yerel, merkez, firma, kod, true, _ => { });                  // yerel → merkez (ID'ler kaydırılır)
        // Moving back adds only the new local stock row to central, giving 2 stock rows on each
        // side; the account row is not duplicated.
        Assert.Equal(((2, 2), (1, 1)), (Say("STOK"), Say("MUH_HESAP")));
        Assert.Equal(new[] { "Çay", "Şeker" }, SpHelper.SorguTablo(merkez, "SELECT ADI FROM STOK WHERE FIRMAID=@F ORDER BY KODU", ("@F", firma))
            .Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToString(r["ADI"])));
    }

    [Fact]
    public void DbBakimSemaBetiginiCalistirirVeKaydeder()
    {
        var o = new FirmaOrtami();
        o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        Assert.Equal(new[] { "dbscript.sql" }, DbBakimServis.Scriptler().Select(s => s.Ad));
        // The single script is run against the session's database and returns (1, 0).
        Assert.Equal((1, 0), DbBakimServis.TumunuCalistir(o.Dize));                            // DbBakimForm → Tümünü Çalıştır
        // The run is recorded and read back through SonBakim.
        Assert.StartsWith("v2.86 — ", DbBakimServis.SonBakim());
    }

    [Fact]
    public void YedekYalnizYerelFirmadaAlinirDriveaYuklenir()
    {
        var o = new FirmaOrtami();
        var k = o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        // The FirmaOrtami firm uses the central database, so backup is unavailable and the backup
        // call returns false.
        Assert.False(Yedekleme.YedeklemeServis.KullanilabilirMi);                               // bulut firması: merkez yedekleniyor
        Assert.False(Task.Run(Yedekleme.YedeklemeServis.SimdiYedekleAsync).GetAwaiter().GetResult().Item1);
        // The session is restarted as a firm with its own local database, which makes backup
        // available.
        Oturum.Baslat(k, o.Dize, 0, true);                                                     // yerel veritabanlı firma
        Task.Run(() => Yedekleme.YedeklemeServis.DriveyeBaglanAsync()).GetAwaiter().GetResult();
        var (ok, cikti) = Task.Run(Yedekleme.YedeklemeServis.SimdiYedekleAsync).GetAwaiter().GetResult();   // "Şimdi Yedekle"
        Assert.True(ok, cikti);
        // The output names the default folder the backup was uploaded to, and the stored last
        // status is successful.
        Assert.Contains("Drive'a yüklendi: " + Yedekleme.YedeklemeServis.VarsayilanKlasor() + "/", cikti);
        Assert.True(Yedekleme.YedeklemeServis.SonDurum()!.Basarili);
    }
}
