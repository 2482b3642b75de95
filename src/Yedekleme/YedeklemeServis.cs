/*
 * A backup starts either from the screen (SimdiYedekleAsync, using the session connection) or from
 * the scheduled task (ZamanliYedekle, using the connection stored for the firm), and both paths
 * end in YedekleAsync. Settings and the last status are stored under per-firm keys built by
 * Anahtar. AyarlariKaydet writes the settings and recreates the schtasks job, YedekleAsync reads
 * them, and DurumYaz records each outcome for SonDurum.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using GoogleDrive;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Yedekleme;

/// <summary>
/// Yerel veritabanının Google Drive'a yedeklenmesi: SQL'de BACKUP DATABASE ile .bak alınır,
/// sıkıştırılıp Drive'daki hedef klasöre yüklenir, saklama süresini aşan yedekler Drive'dan silinir.
/// Zamanlama Windows Görev Zamanlayıcı (schtasks) ile: görev "CyvoDor.exe /yedekle FIRMAKODU" çalıştırır.
/// Ayarlar ve son durum bu makinede (Ayarlar), firma koduna göre tutulur.
/// </summary>
public static class YedeklemeServis
{
    public sealed record Ayarlar(int SaklamaGun, TimeSpan BaslangicSaati, int AraSaat, string DriveKlasor);
    public sealed record Durum(bool Basarili, DateTime Zaman, string Mesaj);

    /// <summary>Yalnız yerel veritabanlı (DBTURU=0) firmada; merkez veritabanı zaten yedekleniyor.</summary>
    public static bool KullanilabilirMi => Oturum.GirisYapildi && !Oturum.OfflineGirisMi && Oturum.DbTuru == 0;

    public static bool DriveBagliMi => DriveIstemci.Bagli;

    public static async Task<(bool, string)> DriveyeBaglanAsync()
    {
        try
        {
            bool ok = await DriveIstemci.BaglanAsync();
            return ok ? (true, "Google Drive bağlantısı kuruldu: " + DriveIstemci.Hesap)
                      : (false, "Google Drive bağlantısı kurulamadı (izin verilmedi).");
        }
        catch (Exception ex) { return (false, "Google Drive bağlantısı kurulamadı:\n" + ex.Message); }
    }

    private static string FirmaKodu => Oturum.Kullanici?.FirmaKodu ?? "";
    /// <summary>
    /// The firm code is trimmed and upper-cased, so " abc" and "ABC" share keys. Example:
    /// Anahtar("Klasor", " abc ") gives "YedekKlasor_ABC".
    /// </summary>
    private static string Anahtar(string ad, string firmaKodu) => "Yedek" + ad + "_" + firmaKodu.Trim().ToUpperInvariant();

    public static string VarsayilanKlasor() => "CyvoDor Yedek/" + FirmaKodu;

    public static Ayarlar? AyarlariOku() => AyarlariOku(FirmaKodu);

    private static Ayarlar? AyarlariOku(string firmaKodu)
    {
        string? klasor = Data.Ayarlar.Al(Anahtar("Klasor", firmaKodu));
        // The folder key marks that settings were ever saved; without it the method returns null
        // even if other keys exist.
        if (klasor == null) return null;
        // The TryParseExact result is ignored, so a missing or malformed start time leaves bas at
        // TimeSpan.Zero, which is midnight.
        TimeSpan.TryParseExact(Data.Ayarlar.Al(Anahtar("Baslangic", firmaKodu)) ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out var bas);
        return new Ayarlar(Data.Ayarlar.Tam(Anahtar("SaklamaGun", firmaKodu), 14), bas,
                           Data.Ayarlar.Tam(Anahtar("AraSaat", firmaKodu), 24), klasor);
    }

    /// <summary>Ayarları yazar ve zamanlanmış görevi (yeniden) kurar; dönüş: görev kuruldu mu.</summary>
    public static bool AyarlariKaydet(int saklamaGun, TimeSpan baslangic, int aralik, string klasor)
    {
        string fk = FirmaKodu;
        // A blank folder becomes the default folder, so the folder key is always written non-empty
        // and AyarlariOku finds settings afterwards.
        klasor = string.IsNullOrWhiteSpace(klasor) ? VarsayilanKlasor() : klasor.Trim();
        Data.Ayarlar.Yaz(Anahtar("SaklamaGun", fk), saklamaGun);
        Data.Ayarlar.Yaz(Anahtar("Baslangic", fk), baslangic.ToString(@"hh\:mm"));
        Data.Ayarlar.Yaz(Anahtar("AraSaat", fk), aralik);
        Data.Ayarlar.Yaz(Anahtar("Klasor", fk), klasor);
        // Her N saatte bir, bir gün içinde (başlangıçtan 23:59 boyunca) tekrar; 24 saatte günde bir.
        string exe = Path.Combine(AppContext.BaseDirectory, "CyvoDor.exe");
        // /RI takes minutes and /DU limits the repeat window to the day. Example: aralik 6 with
        // start 02:00 gives "/RI 360 /DU 23:59", so the task runs at 02:00, 08:00, 14:00 and
        // 20:00. An aralik of 24 or more adds nothing, so the task runs once a day.
        string tekrar = aralik >= 24 ? "" : $" /RI {aralik * 60} /DU 23:59";
        // /F replaces an existing task of the same name. The exe path is wrapped in escaped quotes
        // inside the /TR value so a path with spaces stays one argument, and the firm code follows
        // /yedekle.
        return Schtasks($"/Create /F /TN \"{GorevAdi}\" /TR \"\\\"{exe}\\\" /yedekle {fk}\" /SC DAILY /ST {baslangic:hh\\:mm}{tekrar}");
    }

    private static string GorevAdi => "CyvoDor Yedekleme " + FirmaKodu;

    public static bool GorevVarMi() => Schtasks($"/Query /TN \"{GorevAdi}\"");

    public static bool GorevSil() => Schtasks($"/Delete /F /TN \"{GorevAdi}\"");

    /// <summary>schtasks.exe'yi çalıştırır; başlatılamazsa (Windows dışı) ya da hata koduyla biterse false.</summary>
    private static bool Schtasks(string argumanlar)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", argumanlar)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (p == null) return false;
            // Output is read to the end before WaitForExit, so schtasks cannot stall on a full
            // output pipe.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            // A process still running after 15 seconds counts as failure; HasExited is checked
            // first because ExitCode throws while the process runs.
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }

    public static Durum? SonDurum() => SonDurum(FirmaKodu);

    private static Durum? SonDurum(string firmaKodu)
    {
        string? zaman = Data.Ayarlar.Al(Anahtar("SonZaman", firmaKodu));
        // DurumYaz stores the time in round-trip format. A missing or unparsable time means no
        // status at all, whatever the other two keys hold.
        if (zaman == null || !DateTime.TryParse(zaman, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var z)) return null;
        return new Durum(Data.Ayarlar.Al(Anahtar("SonBasarili", firmaKodu)) == "1", z, Data.Ayarlar.Al(Anahtar("SonMesaj", firmaKodu)) ?? "");
    }

    private static void DurumYaz(string firmaKodu, bool basarili, string mesaj)
    {
        Data.Ayarlar.Yaz(Anahtar("SonBasarili", firmaKodu), basarili ? "1" : "0");
        Data.Ayarlar.Yaz(Anahtar("SonZaman", firmaKodu), DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        // Durum satırında ilk satır gösterilir; ayrıntı çıktı kutusundadır.
        Data.Ayarlar.Yaz(Anahtar("SonMesaj", firmaKodu), mesaj.Split('\n')[0]);
    }

    /// <summary>Oturumun veritabanını şimdi yedekler (ekrandaki "Şimdi Yedekle").</summary>
    public static Task<(bool, string)> SimdiYedekleAsync()
    {
        if (!KullanilabilirMi) return Task.FromResult((false, "Otomatik veritabanı yedekleme yalnız yerel veritabanlı firmada kullanılabilir."));
        return YedekleAsync(Oturum.Dize, FirmaKodu);
    }

    /// <summary>Zamanlanmış görevin girişi ("CyvoDor.exe /yedekle FIRMAKODU"): bağlantı bu makinede kayıtlı
    /// firma bağlantısından (BaglantiDepo) kurulur. Dönüş: çıkış kodu (0 = başarılı).</summary>
    public static int ZamanliYedekle(string firmaKodu)
    {
        FirmaBaglanti? fb = BaglantiDepo.Al(firmaKodu);
        // Returns exit code 2 when there is no stored connection or it is not local, 1 for a
        // failed backup and 0 for success. The failure is still recorded, so the status screen
        // shows it.
        if (fb == null || fb.DbTuru != 0) { DurumYaz(firmaKodu, false, "Bu bilgisayarda firmanın yerel bağlantısı kayıtlı değil."); return 2; }
        var (ok, _) = YedekleAsync(DbBaglanti.YerelDizesi(fb.YerelSql, fb.YerelDb, fb.YerelUser, fb.YerelPass), firmaKodu)
            .GetAwaiter().GetResult();
        return ok ? 0 : 1;
    }

    private static async Task<(bool, string)> YedekleAsync(string dize, string firmaKodu)
    {
        var cikti = new System.Text.StringBuilder();
        string? bak = null, zip = null;
        try
        {
            if (!DriveIstemci.Bagli) throw new InvalidOperationException("Google Drive'a bağlı değil — önce bağlanın.");
            var ayar = AyarlariOku(firmaKodu);
            // An empty or missing saved folder falls back to "CyvoDor Yedek/" plus the firm code,
            // and missing settings give 14 days of retention.
            string klasor = ayar?.DriveKlasor is { Length: > 0 } k ? k : "CyvoDor Yedek/" + firmaKodu;
            int saklama = ayar?.SaklamaGun ?? 14;

            string db = new SqlConnectionStringBuilder(dize).InitialCatalog;
            string dizin = Path.Combine(Path.GetTempPath(), "CyvoDor", "yedek");
            Directory.CreateDirectory(dizin);
            string ad = $"{db}_{DateTime.Now:yyyyMMdd_HHmmss}";
            bak = Path.Combine(dizin, ad + ".bak");
            zip = Path.Combine(dizin, ad + ".zip");

            cikti.AppendLine($"Veritabanı: {db}");
            await Task.Run(() =>
            {
                using var con = DbBaglanti.Ac(dize);
                // INIT overwrites any existing backup set in the target file, and COPY_ONLY leaves
                // the server's differential base and log chain unchanged. A CommandTimeout of 3600
                // seconds allows one hour.
                using var cmd = new SqlCommand($"BACKUP DATABASE {YerelKurulumServis.Kose(db)} TO DISK = @YOL WITH INIT, COPY_ONLY", con) { CommandTimeout = 3600 };
                cmd.Parameters.AddWithValue("@YOL", bak);
                cmd.ExecuteNonQuery();
            });
            // The SQL Server process writes the path, so the file exists here only when the server
            // runs on this machine; otherwise the backup stops at this point.
            if (!File.Exists(bak))
                throw new InvalidOperationException("Yedek dosyası bu bilgisayarda bulunamadı (SQL sunucusu başka bilgisayarda mı?): " + bak);
            cikti.AppendLine($"Yedek alındı: {Path.GetFileName(bak)} ({new FileInfo(bak).Length / 1024.0:N0} KB)");

            using (var arsiv = ZipFile.Open(zip, ZipArchiveMode.Create))
                arsiv.CreateEntryFromFile(bak, Path.GetFileName(bak), CompressionLevel.Optimal);
            var yuklenen = await DriveIstemci.YukleAsync(zip, klasor);
            cikti.AppendLine($"Drive'a yüklendi: {klasor}/{yuklenen.Ad} ({yuklenen.Boyut / 1024.0:N0} KB)");

            // Saklama süresini aşan yedekler Drive'dan silinir; yeni yüklenen hiç silinmez.
            DateTime sinir = DateTime.Now.AddDays(-saklama);
            int silinen = 0;
            // The cutoff is local time compared with Olusturma. With 14 days of retention, a
            // backup made 15 days ago is deleted, while the file just uploaded is excluded by Id
            // whatever its time.
            foreach (var d in DriveIstemci.Listele(klasor).Where(d => d.Id != yuklenen.Id && d.Olusturma < sinir))
                if (await DriveIstemci.SilAsync(d.Id)) silinen++;
            if (silinen > 0) cikti.AppendLine($"{saklama} günden eski {silinen} yedek Drive'dan silindi.");

            var liste = DriveIstemci.Listele(klasor);
            cikti.AppendLine($"Drive'daki yedekler ({liste.Count}):");
            foreach (var d in liste) cikti.AppendLine($"  {d.Olusturma:dd.MM.yyyy HH:mm}  {d.Ad}  ({d.Boyut / 1024.0:N0} KB)");

            DurumYaz(firmaKodu, true, $"{yuklenen.Ad} Drive'a yüklendi");
            return (true, cikti.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            cikti.AppendLine("HATA: " + ex.Message);
            DurumYaz(firmaKodu, false, ex.Message);
            return (false, cikti.ToString().TrimEnd());
        }
        finally
        {
            // Deletion is attempted whether the backup succeeded or not. A null path means that
            // step was never reached, and deletion errors are swallowed so they cannot replace the
            // returned result.
            foreach (var yol in new[] { bak, zip })
                try { if (yol != null && File.Exists(yol)) File.Delete(yol); } catch { }
        }
    }
}
