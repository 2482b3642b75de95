// Stand-in for Google Drive (a sign-in cloud service, unreachable here). Not Google's API: a small
// local replacement written from what the program needs (BelgeServis, YedeklemeServis): sign in,
// upload a file into a named folder, list a folder, download a file back, delete a file.
// The "drive" is a local folder: GOOGLEDRIVE_KLASOR if set, else %LOCALAPPDATA%/CyvoDor/GoogleDrive.
// Each stored file lives in <kök>/dosyalar/<id>/: its content in icerik/<its name>, and bilgi.txt
// holding the Drive folder it was put in and the upload time. Signing in writes <kök>/hesap.txt.

namespace GoogleDrive;

/// <summary>A file kept on the (stand-in) drive.</summary>
public sealed class DriveDosya
{
    public string Id { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Klasor { get; init; } = "";
    public long Boyut { get; init; }
    public DateTime Olusturma { get; init; }
}

public static class DriveIstemci
{
    private static string? _kok;

    /// <summary>The local folder that plays the drive.</summary>
    public static string Kok
    {
        get => _kok ??= Environment.GetEnvironmentVariable("GOOGLEDRIVE_KLASOR") is { Length: > 0 } k
            ? k
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvoDor", "GoogleDrive");
        set => _kok = value;
    }

    private static string HesapDosyasi => Path.Combine(Kok, "hesap.txt");
    private static string Dosyalar => Path.Combine(Kok, "dosyalar");

    /// <summary>True once signed in (the account survives restarts, as a saved token would).</summary>
    public static bool Bagli => File.Exists(HesapDosyasi);

    /// <summary>The signed-in account, or null.</summary>
    public static string? Hesap => Bagli ? File.ReadAllText(HesapDosyasi).Trim() : null;

    /// <summary>Signs in. The stand-in has no consent page: it accepts the account at once.</summary>
    public static Task<bool> BaglanAsync(string hesap = "yerel-drive")
    {
        Directory.CreateDirectory(Kok);
        File.WriteAllText(HesapDosyasi, hesap);
        return Task.FromResult(true);
    }

    /// <summary>Signs out; the stored files stay.</summary>
    public static void BaglantiyiKes()
    {
        if (File.Exists(HesapDosyasi)) File.Delete(HesapDosyasi);
    }

    private static void BagliOlmali()
    {
        if (!Bagli) throw new InvalidOperationException("Google Drive oturumu açık değil.");
    }

    /// <summary>Uploads a local file into a folder ("A/B/C"); returns the stored file.</summary>
    public static async Task<DriveDosya> YukleAsync(string yerelYol, string klasor, string? ad = null)
    {
        BagliOlmali();
        if (!File.Exists(yerelYol)) throw new FileNotFoundException("Yüklenecek dosya yok.", yerelYol);
        string id = Guid.NewGuid().ToString("N");
        string dizin = Path.Combine(Dosyalar, id);
        Directory.CreateDirectory(Path.Combine(dizin, "icerik"));
        string adi = Path.GetFileName(string.IsNullOrWhiteSpace(ad) ? yerelYol : ad!);
        using (var kaynak = File.OpenRead(yerelYol))
        using (var hedef = File.Create(Path.Combine(dizin, "icerik", adi)))
            await kaynak.CopyToAsync(hedef);
        File.WriteAllLines(Path.Combine(dizin, "bilgi.txt"), new[] { Normal(klasor), DateTime.UtcNow.Ticks.ToString() });
        return Oku(dizin)!;
    }

    /// <summary>Files in a folder, newest first.</summary>
    public static IReadOnlyList<DriveDosya> Listele(string klasor)
    {
        BagliOlmali();
        if (!Directory.Exists(Dosyalar)) return Array.Empty<DriveDosya>();
        string k = Normal(klasor);
        return Directory.GetDirectories(Dosyalar).Select(Oku).OfType<DriveDosya>()
            .Where(d => string.Equals(d.Klasor, k, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Olusturma).ToList();
    }

    /// <summary>Downloads a stored file to a local path.</summary>
    public static async Task IndirAsync(string dosyaId, string hedefYol)
    {
        BagliOlmali();
        var d = Oku(Path.Combine(Dosyalar, Path.GetFileName(dosyaId))) ?? throw new FileNotFoundException("Drive'da dosya bulunamadı: " + dosyaId);
        string? ust = Path.GetDirectoryName(Path.GetFullPath(hedefYol));
        if (ust != null) Directory.CreateDirectory(ust);
        using var kaynak = File.OpenRead(Path.Combine(Dosyalar, dosyaId, "icerik", d.Ad));
        using var hedef = File.Create(hedefYol);
        await kaynak.CopyToAsync(hedef);
    }

    /// <summary>Deletes a stored file; false when there was none.</summary>
    public static Task<bool> SilAsync(string dosyaId)
    {
        BagliOlmali();
        string dizin = Path.Combine(Dosyalar, Path.GetFileName(dosyaId));
        if (dosyaId.Length == 0 || !Directory.Exists(dizin)) return Task.FromResult(false);
        Directory.Delete(dizin, true);
        return Task.FromResult(true);
    }

    private static string Normal(string klasor) => string.Join("/", (klasor ?? "").Split('/', '\\').Where(p => p.Length > 0));

    private static DriveDosya? Oku(string dizin)
    {
        string bilgi = Path.Combine(dizin, "bilgi.txt");
        string icerikDizini = Path.Combine(dizin, "icerik");
        if (!File.Exists(bilgi) || !Directory.Exists(icerikDizini)) return null;
        var icerik = Directory.GetFiles(icerikDizini).FirstOrDefault();
        if (icerik == null) return null;
        var satirlar = File.ReadAllLines(bilgi);
        var fi = new FileInfo(icerik);
        return new DriveDosya
        {
            Id = Path.GetFileName(dizin), Ad = fi.Name, Klasor = satirlar.ElementAtOrDefault(0)?.Trim() ?? "",
            Boyut = fi.Length,
            Olusturma = long.TryParse(satirlar.ElementAtOrDefault(1), out var t) ? new DateTime(t, DateTimeKind.Utc).ToLocalTime() : fi.LastWriteTime,
        };
    }
}
