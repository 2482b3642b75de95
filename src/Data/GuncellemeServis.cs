/*
 * Reads the newest active release from the NOVA_SURUM table, downloads and unpacks it, then hands
 * off to a batch script that replaces the running files. MevcutGuncelleme passes SonKayit's row
 * through YeniMi, which compares it with the fixed "2.86" using versions parsed by SurumAyristir.
 * IndirVeAc must run before GuncellemeyiUygula, because it recreates the temp guncelleme folder
 * the script is written into and returns the staging path the script copies from.
 */
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data;

/// <summary>NOVA_SURUM tablosundan "en son yayınlanan sürüm" bilgisini okur,
/// yeni sürüm varsa indirip staging klasörüne açar, güncelleyici scriptle
/// uygulamayı yeniden başlatır.</summary>
public sealed record SurumKaydi(string Surum, string Url, string Sha256, bool Zorunlu, string Notlar);

public static class GuncellemeServis
{
    /// <summary>En son aktif sürüm — varsa ve mevcut sürümden daha yeniyse dolu döner.</summary>
    public static SurumKaydi? MevcutGuncelleme()
    {
        var son = SonKayit();
        // A version that is unparsable or not strictly greater gives null. For example, "2.9"
        // parses as minor 9, which is below 86, so it is not offered, while "2.86.1" is.
        if (son is null || !YeniMi(son.Surum, "2.86")) return null;
        return son;
    }

    public static SurumKaydi? SonKayit()
    {
        try
        {
            using var baglanti = DbBaglanti.Ac(DbBaglanti.MerkezDizesi());
            // Only the highest SURUMID among AKTIF=1 rows is read, and ISNULL keeps DBNull away
            // from the Convert calls. A failed query, a 15-second timeout or a missing table all
            // reach the catch and return null.
            using var komut = new SqlCommand(
                @"SELECT TOP 1 SURUM, URL, ISNULL(SHA256,'') AS SHA256, ISNULL(ZORUNLU,0) AS ZORUNLU,
                         ISNULL(NOTLAR,'') AS NOTLAR
                  FROM NOVA_SURUM WITH (NOLOCK)
                  WHERE AKTIF=1 ORDER BY SURUMID DESC", baglanti) { CommandTimeout = 15 };
            using var okuyucu = komut.ExecuteReader();
            if (!okuyucu.Read()) return null;
            return new SurumKaydi(
                Convert.ToString(okuyucu["SURUM"])!.Trim(),
                Convert.ToString(okuyucu["URL"])!.Trim(),
                Convert.ToString(okuyucu["SHA256"])!.Trim(),
                Convert.ToBoolean(okuyucu["ZORUNLU"]),
                Convert.ToString(okuyucu["NOTLAR"])!);
        }
        catch { return null; } // DB yoğunken / tablo yoksa güncelleme kontrolü sessizce geçsin
    }

    private static bool YeniMi(string aday, string mevcut)
    {
        var adaySurum = SurumAyristir(aday);
        var mevcutSurum = SurumAyristir(mevcut);
        return adaySurum is not null && mevcutSurum is not null && adaySurum > mevcutSurum;
    }

    /// <summary>Yeni sürümü indirip zip'i açar; scriptin kopyalayacağı staging
    /// klasörünün içindeki "CyvoDor.exe" efektif kök olur (zip'te tek üst
    /// klasör varsa onun içi kabul edilir).</summary>
    public static async Task<string> IndirVeAc(SurumKaydi s, IProgress<int>? ilerleme = null)
    {
        string kok = Path.Combine(Path.GetTempPath(), "CyvoDor", "guncelleme");
        if (Directory.Exists(kok))
        {
            try { Directory.Delete(kok, true); } catch { }
        }
        Directory.CreateDirectory(kok);
        string zipYol = Path.Combine(kok, "paket.zip");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // With ResponseHeadersRead the body streams in 80 KB chunks instead of being buffered, and
        // a non-success status throws before any file is created.
        using (var yanit = await http.GetAsync(s.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            yanit.EnsureSuccessStatusCode();
            long toplam = yanit.Content.Headers.ContentLength ?? 0;
            using var kaynak = await yanit.Content.ReadAsStreamAsync();
            using var hedef = File.Create(zipYol);
            var tampon = new byte[81920];
            long inen = 0;
            int okunan;
            while ((okunan = await kaynak.ReadAsync(tampon)) > 0)
            {
                await hedef.WriteAsync(tampon.AsMemory(0, okunan));
                inen += okunan;
                // Percentages are reported only when Content-Length is present; for example,
                // 5,000,000 of 20,000,000 bytes reports 25.
                if (toplam > 0) ilerleme?.Report((int)(inen * 100 / toplam));
            }
        }

        if (s.Sha256.Length > 0)
        {
            using var akisi = File.OpenRead(zipYol);
            // The zip's hex digest is compared case-insensitively, and a mismatch throws before
            // anything is extracted.
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(akisi));
            if (!hash.Equals(s.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"İndirilen dosyanın SHA256 özeti beklenenle uyuşmuyor — güncelleme iptal edildi.\nBeklenen: {s.Sha256}\nHesaplanan: {hash}");
        }

        string staging = Path.Combine(kok, "yeni");
        Encoding? kodlama = null;
        // Entry names are decoded with OEM code page 857 when the code-pages provider supplies it;
        // otherwise the default extraction encoding is used.
        try { kodlama = CodePagesEncodingProvider.Instance.GetEncoding(857); } catch { }
        if (kodlama is not null) ZipFile.ExtractToDirectory(zipYol, staging, kodlama);
        else ZipFile.ExtractToDirectory(zipYol, staging);

        // The exe is accepted at the staging root or inside a single top-level folder, and
        // whichever folder holds it is returned; anything else throws.
        if (!File.Exists(Path.Combine(staging, "CyvoDor.exe")))
        {
            string[] alt = Directory.GetDirectories(staging);
            if (alt.Length == 1 && File.Exists(Path.Combine(alt[0], "CyvoDor.exe")))
                staging = alt[0];
            else
                throw new InvalidOperationException("Zip içinde CyvoDor.exe bulunamadı — paket hatalı.");
        }
        return staging;
    }

    /// <summary>Ana kopya kilitli olduğu için (kendi pid'ini takip edip bitince)
    /// kopyalama yapan ve yeni sürümü açan bir .cmd scripti çalıştırır.</summary>
    public static void GuncellemeyiUygula(string staging)
    {
        string ana = AppContext.BaseDirectory.TrimEnd('\\');
        string scriptYolu = Path.Combine(Path.GetTempPath(), "CyvoDor", "guncelleme", "guncelle.cmd");

        int pid = Environment.ProcessId;
        // The script polls every second until this process id disappears, so copying starts only
        // after the application exits. xcopy then overwrites the install folder recursively. A
        // copy error pauses with a message, and success launches the new exe.
        string script = $@"@echo off
title CyvoDor Guncelleme
echo CyvoDor guncelleniyor, lutfen bekleyin...
:bekle
tasklist /FI ""PID eq {pid}"" 2>nul | find ""{pid}"" >nul && (timeout /t 1 /nobreak >nul & goto bekle)
xcopy ""{staging}\*"" ""{ana}\"" /E /Y /Q >nul
if errorlevel 1 (
  echo KOPYALAMA HATASI - guncelleme tamamlanamadi. Bu pencereyi kapatip tekrar deneyin.
  pause
  exit /b 1
)
start """" ""{ana}\CyvoDor.exe""
exit /b 0
";
        File.WriteAllText(scriptYolu, script, Encoding.ASCII);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(scriptYolu)
        { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized });
    }

    /// <summary>
    /// Appends ".0" to a bare number so Version.TryParse accepts it, so "3" becomes 3.0; unparsable
    /// text gives null.
    /// </summary>
    internal static Version? SurumAyristir(string s)
        => Version.TryParse(s.Contains('.') ? s : s + ".0", out var surum) ? surum : null;
}
