/*
 * Sets up a local SQL Server and fills it with data. It downloads the Express installer, trying
 * the exe first and the zip second, and reads installed instances from the registry. It runs the
 * silent install elevated, pins the instance to TCP 1433 and opens the firewall. It then creates
 * the database and login, runs the bundled schema script batch by batch, copies seed and template
 * rows from a central database with SqlBulkCopy, and runs maintenance scripts. The copy methods
 * depend on the target tables already existing: a missing table yields no columns, so that table
 * is skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// Holds no state between calls; each database method opens its own connections through
/// DbBaglanti.Ac and disposes them before it returns.
/// </summary>
public static class YerelKurulumServis
{
    public const string OnerilenInstance = "NOVASQL";
    public const string AdsizInstance = "MSSQLSERVER";
    public const string InstallerUrl = "https://www.yazilim-indir.example/indir/SQLEXPR_x64_ENU.exe";
    public const string InstallerUrlZip = "https://www.yazilim-indir.example/indir/SQLEXPR_x64_ENU.zip";
    public const long EnAzInstallerBoyut = 104857600;

    /// <summary>
    /// The path is resolved against the application's base directory rather than the working
    /// directory, so the script must ship in a dbscript folder beside the executable.
    /// </summary>
    public static string ScriptYolu => Path.Combine(AppContext.BaseDirectory, "dbscript", "dbscript.sql");

    public static bool ScriptVar => File.Exists(ScriptYolu);

    // Önce exe, olmazsa zip adresi denenir; hepsi düşerse son hata fırlatılır.
    public static async Task<string> InstallerIndir(Action<int>? ilerleme = null, Action<string>? log = null)
    {
        // Only the latest failure is kept. If both addresses fail, the zip error is the one
        // thrown, and the exe error is reported only through log.
        Exception? sonHata = null;
        foreach (string url in new[] { InstallerUrl, InstallerUrlZip })
        {
            try
            {
                log?.Invoke("Deneniyor: " + url);
                // Returning from inside the try ends the loop on the first successful download, so
                // the zip address is tried only after the exe download throws.
                return await Indir(url, ilerleme);
            }
            catch (Exception ex)
            {
                sonHata = ex;
                log?.Invoke("İnmedi: " + ex.Message);
            }
        }
        throw sonHata ?? new InvalidOperationException("İndirme adresi tanımsız.");
    }

    private static async Task<string> Indir(string url, Action<int>? ilerleme)
    {
        // Both the download and any extracted exe go to a fixed temp subfolder. A file from an
        // earlier run is overwritten, because File.Create truncates and ExtractToFile is called
        // with overwrite true.
        string klasor = Path.Combine(Path.GetTempPath(), "CyvoDor");
        Directory.CreateDirectory(klasor);
        // The .zip suffix decides both the local file name and whether extraction follows the
        // download.
        bool zip = url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        string hedef = Path.Combine(klasor, zip ? "SQLEXPR_x64_ENU.zip" : "SQLEXPR_x64_ENU.exe");

        // ResponseHeadersRead lets GetAsync return once the headers arrive, so the body is
        // streamed to disk in 80 KB chunks instead of being buffered in memory.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        using (var yanit = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            yanit.EnsureSuccessStatusCode();
            // A missing Content-Length leaves toplam at 0, which turns off progress reporting and
            // avoids dividing by zero.
            long toplam = yanit.Content.Headers.ContentLength ?? 0;
            using var kaynak = await yanit.Content.ReadAsStreamAsync();
            using var dosya = File.Create(hedef);
            byte[] tampon = new byte[81920];
            long inen = 0;
            int okunan;
            while ((okunan = await kaynak.ReadAsync(tampon)) > 0)
            {
                await dosya.WriteAsync(tampon.AsMemory(0, okunan));
                inen += okunan;
                // Multiplying before dividing keeps an integer percentage in long arithmetic. For
                // example, 52,428,800 of 209,715,200 bytes reports 25.
                if (toplam > 0)
                    ilerleme?.Invoke((int)(inen * 100 / toplam));
            }
        }

        if (!zip)
            return hedef;

        string exeYol;
        using (ZipArchive arsiv = ZipFile.OpenRead(hedef))
        {
            // The first entry whose name ends in .exe is used. Only its Name is kept, so any
            // folder path inside the archive is dropped when it is extracted.
            ZipArchiveEntry giris = arsiv.Entries.FirstOrDefault(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Zip içinde kurulum exe'si yok — sitedeki paketi kontrol edin.");
            exeYol = Path.Combine(klasor, giris.Name);
            giris.ExtractToFile(exeYol, true);
        }
        // Deleting the zip is best effort; the exe has already been extracted, so a failure here
        // is ignored.
        try { File.Delete(hedef); } catch { }
        return exeYol;
    }

    // Kayıt defterindeki SQL Server instance'ları (64 ve 32 bit görünüm).
    public static List<SqlOrnek> Ornekler()
    {
        var liste = new List<SqlOrnek>();
        // The 64-bit view is read first. A name already listed is skipped, so an instance visible
        // in both views appears once, with its 64-bit data.
        foreach (RegistryView gorunum in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // An exception in one view is swallowed, so the result may hold only the other view's
            // instances or be empty.
            try
            {
                using RegistryKey kok = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
                using RegistryKey? adlar = kok.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (adlar == null)
                    continue;
                foreach (string ad in adlar.GetValueNames())
                {
                    if (liste.Any(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Each value under Instance Names\SQL is the instance's internal id, which
                    // names the registry folder where its version is read.
                    string kimlik = adlar.GetValue(ad)?.ToString() ?? "";
                    using RegistryKey? surumKey = kok.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + kimlik + @"\MSSQLServer\CurrentVersion");
                    string surum = surumKey?.GetValue("CurrentVersion")?.ToString() ?? "";
                    // An instance is suitable only when its version parses and is at least
                    // EnAzSurum. For example, "15.0.2000.5" qualifies, while "13.0.1601.5" does
                    // not because 1601 is below 4001. A missing version is shown as "?" and is
                    // unsuitable.
                    bool uygun = Version.TryParse(surum, out Version? v) && v >= EnAzSurum;
                    liste.Add(new SqlOrnek(ad, surum.Length > 0 ? surum : "?", uygun));
                }
            }
            catch { }
        }
        return liste;
    }

    public static int ExpressKur(string installerYol, string instance, string saSifre)
    {
        // SECURITYMODE=SQL turns on mixed authentication with the given sa password. The
        // Turkish_CI_AS collation matches the one VeritabaniKur uses when it creates the database.
        string argumanlar = "/Q /IACCEPTSQLSERVERLICENSETERMS /ACTION=Install /FEATURES=SQLEngine"
            + $" /INSTANCENAME={instance} /SECURITYMODE=SQL /SAPWD=\"{saSifre}\""
            + " /TCPENABLED=1 /BROWSERSVCSTARTUPTYPE=Automatic /SQLSVCSTARTUPTYPE=Automatic /SQLCOLLATION=Turkish_CI_AS";
        // The runas verb requires UseShellExecute and asks Windows to elevate the installer.
        var psi = new ProcessStartInfo(installerYol, argumanlar)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Kurulum başlatılamadı.");
        // Blocks the calling thread until setup finishes. The raw exit code is handed to the
        // caller to interpret.
        p.WaitForExit();
        return p.ExitCode;
    }

    // TCP portunu 1433'e sabitler, dinamik portu boşaltır ve servisi yeniden başlatır.
    public static void PortSabitle(string instanceAd = "MSSQLSERVER")
    {
        string? kimlik;
        using (RegistryKey kok = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey? adlar = kok.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
        {
            // The instance id is looked up in the 64-bit view only, matching the /reg:64 switch
            // used in the reg commands below.
            kimlik = adlar?.GetValue(instanceAd)?.ToString();
        }
        if (string.IsNullOrEmpty(kimlik))
            throw new InvalidOperationException("Instance kaydı bulunamadı: " + instanceAd);
        // Both values are spliced into a cmd line, so they are limited to characters that cannot
        // end a quoted string or chain another command.
        if (!Regex.IsMatch(instanceAd, @"^[A-Za-z0-9_$#]+$") || !Regex.IsMatch(kimlik, @"^[A-Za-z0-9_$#.]+$"))
            throw new InvalidOperationException("Geçersiz instance adı: " + instanceAd);

        string yol = @"HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\" + kimlik + @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll";
        // A named instance runs as service MSSQL$ followed by its name; for example, NOVASQL
        // becomes MSSQL$NOVASQL. The default instance's service is MSSQLSERVER.
        string servis = instanceAd.Equals(AdsizInstance, StringComparison.OrdinalIgnoreCase) ? AdsizInstance : "MSSQL$" + instanceAd;
        // Commands are joined with a single &, so each one runs even if an earlier one fails.
        // TcpDynamicPorts is written as an empty string. net stop /y also stops dependent services
        // without prompting, and the restart is what makes the new port take effect.
        string komut = $"reg add \"{yol}\" /v TcpPort /t REG_SZ /d 1433 /f /reg:64 & "
            + $"reg add \"{yol}\" /v TcpDynamicPorts /t REG_SZ /f /reg:64 & "
            + $"net stop \"{servis}\" /y & net start \"{servis}\"";
        var psi = new ProcessStartInfo("cmd.exe", "/c " + komut)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Port komutu başlatılamadı.");
        p.WaitForExit();
        // With & chaining, this exit code is the one from the last command, net start.
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"Port sabitleme hata kodu {p.ExitCode} ile bitti.");
    }

    public static void FirewallAc()
    {
        // Adds two inbound rules: TCP 1433 for the port fixed by PortSabitle, and UDP 1434 for the
        // Browser service the install sets to start automatically. The exit code is not checked.
        string komut = "netsh advfirewall firewall add rule name=\"CyvoDor SQL (TCP 1433)\" dir=in action=allow protocol=TCP localport=1433 & "
            + "netsh advfirewall firewall add rule name=\"CyvoDor SQL Browser (UDP 1434)\" dir=in action=allow protocol=UDP localport=1434";
        var psi = new ProcessStartInfo("cmd.exe", "/c " + komut)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Firewall komutu başlatılamadı.");
        p.WaitForExit();
    }

    // Veritabanı yoksa oluşturur; "sa" dışındaki kullanıcı için login + db_owner üyeliği açar.
    public static void VeritabaniKur(string masterDize, string dbAdi, string kullanici, string sifre)
    {
        // Identifiers cannot be passed as parameters in DDL, so names are bracketed with Kose and
        // string literals are escaped with Tirnak before they go into the SQL text.
        string db = Kose(dbAdi);
        string login = Kose(kullanici);
        using SqlConnection con = DbBaglanti.Ac(masterDize);
        // Runs only when the database is missing; an existing database keeps its own collation.
        Calistir(con, $"IF DB_ID(N'{Tirnak(dbAdi)}') IS NULL CREATE DATABASE {db} COLLATE Turkish_CI_AS");
        // For sa, the method stops after creating the database, so no login, user or role
        // membership is made.
        if (kullanici.Trim().Equals("sa", StringComparison.OrdinalIgnoreCase))
            return;
        // An existing login is left as it is, and its password is not changed.
        Calistir(con, $"IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name=N'{Tirnak(kullanici)}')"
            + $" CREATE LOGIN {login} WITH PASSWORD=N'{Tirnak(sifre)}', CHECK_POLICY=OFF, DEFAULT_DATABASE={db}");
        // USE switches the connection to the new database. ALTER ROLE runs on every call, even
        // when the user already existed.
        Calistir(con, $"USE {db};"
            + $" IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name=N'{Tirnak(kullanici)}')"
            + $" CREATE USER {login} FOR LOGIN {login};"
            + $" ALTER ROLE db_owner ADD MEMBER {login};");
    }

    // Şema scriptini GO'lara bölüp çalıştırır; USE satırları atlanır, hatalar listelenir.
    public static (int, List<string>) SemaKur(string dbDize, Action<int, int>? ilerleme = null)
    {
        // The whole script is decoded and split into batches by DbBakimServis.GoBol before the
        // connection is opened.
        List<string> batchler = DbBakimServis.GoBol(ScriptOku()).ToList();
        var hatalar = new List<string>();
        int sira = 0;
        using SqlConnection con = DbBaglanti.Ac(dbDize);
        foreach (string batch in batchler)
        {
            // sira counts every batch, including skipped ones, so the returned count always equals
            // batchler.Count. Progress is not reported for skipped batches, so its values can
            // jump.
            sira++;
            string kirpik = batch.Trim();
            // USE batches are skipped so every batch runs against the database named in dbDize
            // rather than one named in the script.
            if (kirpik.Length == 0 || kirpik.StartsWith("USE ", StringComparison.OrdinalIgnoreCase))
                continue;
            // A failing batch is recorded and the loop moves on, so later batches still run.
            try
            {
                using var cmd = new SqlCommand(batch, con) { CommandTimeout = 300 };
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A 200-character batch is cut to its first 90 characters, and line breaks become
                // spaces so each error stays on one line.
                string ozet = kirpik.Length > 90 ? kirpik.Substring(0, 90) : kirpik;
                hatalar.Add($"Batch {sira}: {ozet.Replace('\n', ' ').Replace('\r', ' ')} → {ex.Message}");
            }
            ilerleme?.Invoke(sira, batchler.Count);
        }
        return (sira, hatalar);
    }

    // BOM'a göre UTF-8 / UTF-16 LE, BOM yoksa Windows-1254.
    private static string ScriptOku()
    {
        byte[] bayt = File.ReadAllBytes(ScriptYolu);
        // The BOM bytes are left out of decoding so they do not end up in the first batch's text.
        // A file starting FE FF has no recognised BOM and falls through to code page 1254.
        if (bayt.Length >= 3 && bayt[0] == 0xEF && bayt[1] == 0xBB && bayt[2] == 0xBF)
            return Encoding.UTF8.GetString(bayt, 3, bayt.Length - 3);
        if (bayt.Length >= 2 && bayt[0] == 0xFF && bayt[1] == 0xFE)
            return Encoding.Unicode.GetString(bayt, 2, bayt.Length - 2);
        return Encoding.GetEncoding(1254).GetString(bayt);
    }

    /// <summary>
    /// Firm tables are copied filtered by firmaId where they have a FIRMAID column, then global
    /// tables are copied whole into empty targets, and finally EKRANLAR is stamped with the firm. A
    /// failure in one table is logged and the rest continue.
    /// </summary>
    public static List<string> SeedAktar(string merkezDize, string yerelDize, int firmaId)
    {
        var log = new List<string>();
        using SqlConnection kaynak = DbBaglanti.Ac(merkezDize);
        using SqlConnection hedef = DbBaglanti.Ac(yerelDize);

        void Kopyala(string tablo, bool tamKopya)
        {
            try
            {
                int adet = TabloKopyala(kaynak, hedef, tablo, firmaId, tamKopya);
                // A skipped table returns -1 and is left out of the log.
                if (adet >= 0)
                    log.Add($"{tablo}: {adet} satır");
            }
            catch (Exception ex)
            {
                log.Add(tablo + ": HATA — " + ex.Message);
            }
        }

        foreach (string tablo in FirmaTablolari)
            Kopyala(tablo, false);
        foreach (string tablo in GlobalTablolar)
            Kopyala(tablo, true);
        try
        {
            // ISNULL makes NULL rows match too. With firmaId 5, rows holding NULL or 3 become 5,
            // while rows already at 5 are untouched. This update goes through SpHelper on a
            // separate connection built from yerelDize.
            SpHelper.SorguCalistir(yerelDize, "UPDATE EKRANLAR SET FIRMAID=@F WHERE ISNULL(FIRMAID,0)<>@F", ("@F", (object)firmaId));
        }
        catch (Exception ex)
        {
            log.Add("EKRANLAR FIRMAID: HATA — " + ex.Message);
        }
        return log;
    }

    public static List<string> SablonAktar(string merkezDize, string yerelDize, int kaynakFirmaId, int hedefFirmaId)
    {
        var log = new List<string>();
        using SqlConnection kaynak = DbBaglanti.Ac(merkezDize);
        using SqlConnection hedef = DbBaglanti.Ac(yerelDize);
        // SablonTablolari puts TUSGRUP before the TUSSTOK step below. TUSSTOK rows keep their
        // TUSGRUPID values, which point at copied groups only as far as KeepIdentity kept the
        // group ids.
        foreach (string tablo in SablonTablolari)
        {
            try
            {
                int adet = SablonTabloKopyala(kaynak, hedef, tablo, kaynakFirmaId, hedefFirmaId);
                log.Add(adet >= 0 ? $"{tablo}: {adet} satır" : tablo + ": atlandı (zaten var ya da uygun kolon yok)");
            }
            catch (Exception ex)
            {
                log.Add(tablo + ": HATA — " + ex.Message);
            }
        }
        try
        {
            int adet = TusStokKopyala(kaynak, hedef, kaynakFirmaId, hedefFirmaId);
            log.Add(adet >= 0 ? $"TUSSTOK: {adet} satır" : "TUSSTOK: atlandı (zaten var ya da uygun kolon yok)");
        }
        catch (Exception ex)
        {
            log.Add("TUSSTOK: HATA — " + ex.Message);
        }
        return log;
    }

    // TUSSTOK'ta FIRMAID yok; kaynak firmanın tuş gruplarına bağlı satırlar kopyalanır.
    private static int TusStokKopyala(SqlConnection kaynak, SqlConnection hedef, int kaynakFirmaId, int hedefFirmaId)
    {
        List<string> kaynakKolon = Kolonlar(kaynak, "TUSSTOK");
        List<string> hedefKolon = Kolonlar(hedef, "TUSSTOK");
        if (kaynakKolon.Count == 0 || hedefKolon.Count == 0)
            return -1;
        List<string> ortak = kaynakKolon.Intersect(hedefKolon, StringComparer.OrdinalIgnoreCase).ToList();
        if (ortak.Count == 0)
            return -1;

        // If the target firm's groups already have TUSSTOK rows, the copy is skipped, so running
        // it again does not add them twice.
        using (var say = new SqlCommand("SELECT COUNT(*) FROM TUSSTOK WHERE TUSGRUPID IN (SELECT TUSGRUPID FROM TUSGRUP WHERE FIRMAID=@F)", hedef))
        {
            say.Parameters.AddWithValue("@F", hedefFirmaId);
            if (Convert.ToInt32(say.ExecuteScalar()) > 0)
                return -1;
        }

        string kolonlar = string.Join(",", ortak.Select(Kose));
        using var sec = new SqlCommand($"SELECT {kolonlar} FROM {Kose("TUSSTOK")} WITH (NOLOCK)"
            + " WHERE TUSGRUPID IN (SELECT TUSGRUPID FROM TUSGRUP WHERE FIRMAID=@KAYNAK)", kaynak) { CommandTimeout = 300 };
        sec.Parameters.AddWithValue("@KAYNAK", kaynakFirmaId);
        using SqlDataReader okuyucu = sec.ExecuteReader();
        // KeepIdentity writes the source identity values instead of letting the target generate
        // new ones. Passing null means no outside transaction is used.
        using var bulk = new SqlBulkCopy(hedef, SqlBulkCopyOptions.KeepIdentity, null)
        {
            DestinationTableName = Kose("TUSSTOK"),
            BulkCopyTimeout = 300,
        };
        // Only columns present on both sides are mapped, by name; target-only columns get their
        // defaults or NULL.
        foreach (string kolon in ortak)
            bulk.ColumnMappings.Add(kolon, kolon);
        bulk.WriteToServer(okuyucu);
        return bulk.RowsCopied;
    }

    // FIRMAID kolonu hedef firmanın kimliğiyle değiştirilerek kopyalanır; hedefte kayıt varsa atlanır.
    private static int SablonTabloKopyala(SqlConnection kaynak, SqlConnection hedef, string tablo, int kaynakFirmaId, int hedefFirmaId)
    {
        List<string> kaynakKolon = Kolonlar(kaynak, tablo);
        List<string> hedefKolon = Kolonlar(hedef, tablo);
        if (kaynakKolon.Count == 0 || hedefKolon.Count == 0)
            return -1;
        List<string> ortak = kaynakKolon.Intersect(hedefKolon, StringComparer.OrdinalIgnoreCase).ToList();
        // A template table must have FIRMAID on both sides; otherwise it cannot be retargeted and
        // returns -1.
        if (!ortak.Contains("FIRMAID", StringComparer.OrdinalIgnoreCase))
            return -1;

        using (var say = new SqlCommand("SELECT COUNT(*) FROM " + Kose(tablo) + " WHERE FIRMAID=@F", hedef))
        {
            say.Parameters.AddWithValue("@F", hedefFirmaId);
            if (Convert.ToInt32(say.ExecuteScalar()) > 0)
                return -1;
        }

        // FIRMAID is replaced in the select list by the @HEDEF parameter under the same column
        // name, so name-based mapping still works. With source firm 1 and target firm 7, every row
        // read from FIRMAID=1 arrives with FIRMAID 7.
        string kolonlar = string.Join(",", ortak.Select(k =>
            k.Equals("FIRMAID", StringComparison.OrdinalIgnoreCase) ? "@HEDEF AS " + Kose(k) : Kose(k)));
        using var sec = new SqlCommand($"SELECT {kolonlar} FROM {Kose(tablo)} WITH (NOLOCK) WHERE FIRMAID=@KAYNAK", kaynak) { CommandTimeout = 300 };
        sec.Parameters.AddWithValue("@HEDEF", hedefFirmaId);
        sec.Parameters.AddWithValue("@KAYNAK", kaynakFirmaId);
        using SqlDataReader okuyucu = sec.ExecuteReader();
        using var bulk = new SqlBulkCopy(hedef, SqlBulkCopyOptions.KeepIdentity, null)
        {
            DestinationTableName = Kose(tablo),
            BulkCopyTimeout = 300,
        };
        foreach (string kolon in ortak)
            bulk.ColumnMappings.Add(kolon, kolon);
        bulk.WriteToServer(okuyucu);
        return bulk.RowsCopied;
    }

    // FIRMAID'li tablolar firmaya göre süzülür; diğerleri (ya da tam kopya) yalnızca hedef boşsa kopyalanır.
    private static int TabloKopyala(SqlConnection kaynak, SqlConnection hedef, string tablo, int firmaId, bool tamKopya = false)
    {
        List<string> kaynakKolon = Kolonlar(kaynak, tablo);
        List<string> hedefKolon = Kolonlar(hedef, tablo);
        if (kaynakKolon.Count == 0 || hedefKolon.Count == 0)
            return -1;
        List<string> ortak = kaynakKolon.Intersect(hedefKolon, StringComparer.OrdinalIgnoreCase).ToList();
        if (ortak.Count == 0)
            return -1;

        // For example, FIRMALAR with a FIRMAID column and tamKopya false is filtered by firm and
        // skips the emptiness check. DOVIZ, passed with tamKopya true, is copied whole and only
        // into an empty table.
        bool firmaSuz = !tamKopya && ortak.Contains("FIRMAID", StringComparer.OrdinalIgnoreCase);
        // A filtered copy has no check for existing rows, so a repeat run inserts the same rows
        // again. Any key violation surfaces as an exception to the caller.
        if (!firmaSuz)
        {
            using var say = new SqlCommand("SELECT COUNT(*) FROM " + Kose(tablo) + " WITH (NOLOCK)", hedef);
            if (Convert.ToInt32(say.ExecuteScalar()) > 0)
                return -1;
        }

        string kolonlar = string.Join(",", ortak.Select(Kose));
        using var sec = new SqlCommand($"SELECT {kolonlar} FROM {Kose(tablo)} WITH (NOLOCK)"
            + (firmaSuz ? " WHERE FIRMAID=@F" : ""), kaynak) { CommandTimeout = 300 };
        if (firmaSuz)
            sec.Parameters.AddWithValue("@F", firmaId);
        using SqlDataReader okuyucu = sec.ExecuteReader();
        using var bulk = new SqlBulkCopy(hedef, SqlBulkCopyOptions.KeepIdentity, null)
        {
            DestinationTableName = Kose(tablo),
            BulkCopyTimeout = 300,
        };
        foreach (string kolon in ortak)
            bulk.ColumnMappings.Add(kolon, kolon);
        bulk.WriteToServer(okuyucu);
        return bulk.RowsCopied;
    }

    // Hesaplanan ve timestamp/rowversion kolonları hariç, sıralı kolon adları.
    internal static List<string> Kolonlar(SqlConnection con, string tablo)
    {
        var liste = new List<string>();
        // OBJECT_ID returns NULL for a missing table, which gives an empty list that the copy
        // methods treat as a skip. Computed and rowversion columns are left out because their
        // values cannot be inserted.
        using var cmd = new SqlCommand(@"SELECT c.name FROM sys.columns c
              WHERE c.object_id = OBJECT_ID(@T) AND c.is_computed = 0
                AND TYPE_NAME(c.system_type_id) NOT IN ('timestamp','rowversion')
              ORDER BY c.column_id", con);
        // The schema is fixed to dbo, and the table name goes in as a parameter rather than being
        // bracketed.
        cmd.Parameters.AddWithValue("@T", "dbo." + tablo);
        using SqlDataReader okuyucu = cmd.ExecuteReader();
        while (okuyucu.Read())
            liste.Add(okuyucu.GetString(0));
        return liste;
    }

    // Bakım scriptlerini sırayla çalıştırır; (başarılı, hatalı) sayısını döner.
    public static (int, int) BakimAkit(string dbDize, Action<string>? log = null)
    {
        int basarili = 0;
        int hatali = 0;
        using SqlConnection con = DbBaglanti.Ac(dbDize);
        foreach (DbBakimServis.Script script in DbBakimServis.Scriptler())
        {
            try
            {
                // The first failing batch ends that script and counts it as failed. Batches that
                // already ran are not rolled back, and the next script still runs.
                foreach (string batch in DbBakimServis.GoBol(DbBakimServis.Oku(script)))
                {
                    using var cmd = new SqlCommand(batch, con) { CommandTimeout = 120 };
                    cmd.ExecuteNonQuery();
                }
                basarili++;
            }
            catch (Exception ex)
            {
                hatali++;
                log?.Invoke(script.Ad + ": " + ex.Message);
            }
        }
        return (basarili, hatali);
    }

    // Karışması kolay karakterler (I, O, 0, 1 vb.) dışarıda bırakılır.
    public static string SifreUret()
    {
        // Alphabets of 21, 20 and 8 characters are used. Each of the five rounds adds one capital,
        // one small letter and one digit, giving a 17-character result such as "NvKa7Pr3...".
        const string buyuk = "ABCDEFGHJKLMNPRSTUVYZ";
        const string kucuk = "abcdefghjkmnprstuvyz";
        const string rakam = "23456789";
        var sb = new StringBuilder();
        for (int i = 0; i < 5; i++)
        {
            // RandomNumberGenerator.GetInt32 picks each character uniformly from a cryptographic
            // source.
            sb.Append(buyuk[RandomNumberGenerator.GetInt32(buyuk.Length)])
              .Append(kucuk[RandomNumberGenerator.GetInt32(kucuk.Length)])
              .Append(rakam[RandomNumberGenerator.GetInt32(rakam.Length)]);
        }
        return "Nv" + sb.ToString();
    }

    private static void Calistir(SqlConnection con, string sql)
    {
        // Each statement gets its own command with a 120-second timeout, shorter than the 300
        // seconds used for schema batches and bulk copies.
        using var cmd = new SqlCommand(sql, con) { CommandTimeout = 120 };
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closing brackets are doubled so the name stays one identifier; for example, a]b becomes
    /// [a]]b].
    /// </summary>
    internal static string Kose(string ad) => "[" + ad.Replace("]", "]]") + "]";

    /// <summary>
    /// Doubles single quotes for use inside N'...' literals; for example, O'Neil becomes O''Neil.
    /// </summary>
    private static string Tirnak(string s) => s.Replace("'", "''");

    /// <summary>
    /// The minimum version Ornekler requires before it marks an instance as suitable.
    /// </summary>
    private static readonly Version EnAzSurum = new(13, 0, 4001);

    /// <summary>
    /// Copied by SeedAktar with tamKopya false: filtered by firm where a FIRMAID column exists,
    /// otherwise copied only into an empty target.
    /// </summary>
    private static readonly string[] FirmaTablolari =
    {
        "FIRMALAR", "SUBELER", "DEPO", "SBIRIM", "NOVAUSER", "NOVAUSERD", "SGRUP", "GELIRGRUP", "CONFIG", "FIRMAMODUL",
    };

    private static readonly string[] GlobalTablolar = { "EKRANLAR", "DOVIZ", "KDVTANIM", "KDVMUAFTANIM" };

    /// <summary>
    /// Copied in this order, each one retargeted from the source firm to the target firm through
    /// its FIRMAID column.
    /// </summary>
    private static readonly string[] SablonTablolari = { "SGRUP", "STOK", "STOKRESIM", "BARKOD", "TUSGRUP" };
}
