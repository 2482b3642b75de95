using System.IO;
using System.Text.Json;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// Merkez SQL bağlantı bilgisi. Sırasıyla exe yanındaki <c>appsettings.json</c>, AppData altındaki
/// şifreli <c>merkez.dat</c> ve gömülü kopyadan okunur. <c>appsettings.json</c> okunup şifreli
/// kopyaya yazıldıktan sonra silinir.
/// </summary>
public sealed class Config
{
    private static Config? _cached;
    private static Config? _oturumGecici;

    /// <summary>Geçerli merkez bağlantısı; oturumluk geçici ayar varsa o kullanılır.</summary>
    public static Config Merkez => _oturumGecici ?? _cached ?? (_cached = Yukle());

    /// <summary>Oturum için geçici bağlantı bilgisini ayarlar ve şifreli kopyaya yazar.</summary>
    public static void OturumGecici(string server, string database, string user, string password, int port)
    {
        var c = new Config { Server = server, Database = database, User = user, Password = password, Port = port };
        _oturumGecici = c;
        KorumaliYaz(c);
    }

    /// <summary>Oturumluk geçici bağlantı bilgisini temizler.</summary>
    public static void OturumGeciciTemizle() => _oturumGecici = null;

    static string KorumaliYol => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", "merkez.dat");

    /// <summary>Şifreli içeriğin dosyada başına ve sonuna eklenen işaretler.</summary>
    const string SarOn = "Nx7qL2", SarSon = "v9Ktz4";

    static string Sar(string dpapiBase64) => SarOn + dpapiBase64 + SarSon;

    /// <summary>
    /// Returns null unless both markers are present with content between them.
    /// </summary>
    static string? SarCikar(string ham) =>
        ham.Length > SarOn.Length + SarSon.Length && ham.StartsWith(SarOn, StringComparison.Ordinal) && ham.EndsWith(SarSon, StringComparison.Ordinal)
            ? ham[SarOn.Length..^SarSon.Length] : null;

    static Config Yukle()
    {
        // 1) appsettings.json — geçerliyse şifreli kopyaya yaz, kopya okunabiliyorsa dosyayı sil.
        var disk = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(disk))
        {
            var c = Ayristir(File.ReadAllText(disk));
            if (c is not null)
            {
                KorumaliYaz(c);
                // The plain file is deleted only after the encrypted copy reads back with the same
                // server, database and user, so a failed write never loses the only copy.
                if (KorumaliOkunabilir(c)) SilSessiz(disk);
                return c;
            }
        }
        // 2) şifreli merkez.dat (AppData).
        try
        {
            if (File.Exists(KorumaliYol))
            {
                var ham = SarCikar(File.ReadAllText(KorumaliYol));
                var c = ham is not null ? Ayristir(KorumaliVeri.Coz(ham)) : null;
                if (c is not null) return c;
            }
        }
        catch { }
        // 3) gömülü kopya.
        var gomulu = Ayristir(GomuluMerkez.Json() ?? "");
        // The embedded copy is also written to merkez.dat so the next start reads it from there.
        if (gomulu is not null) { KorumaliYaz(gomulu); return gomulu; }
        throw new InvalidDataException("Merkez SQL bilgisi okunamadı: appsettings.json geçersiz/eksik, şifreli merkez.dat yok ya da bozuk, gömülü bilgi çözülemedi. Exe yanına geçerli appsettings.json koyun (Merkez: Server/Database/User/Password/Port).");
    }

    /// <summary>Şifreli kopya okunabiliyor ve beklenen sunucu, veri tabanı ve kullanıcıyı içeriyor mu?</summary>
    static bool KorumaliOkunabilir(Config beklenen)
    {
        try
        {
            if (!File.Exists(KorumaliYol)) return false;
            var ham = SarCikar(File.ReadAllText(KorumaliYol));
            var c = ham is not null ? Ayristir(KorumaliVeri.Coz(ham)) : null;
            return c is not null && c.Server == beklenen.Server && c.Database == beklenen.Database && c.User == beklenen.User;
        }
        catch { return false; }
    }

    static void SilSessiz(string yol)
    {
        try { if (File.Exists(yol)) File.Delete(yol); } catch { }
    }

    /// <summary>Bağlantı bilgisini şifreleyip AppData altındaki merkez.dat dosyasına yazar.</summary>
    public static void KorumaliYaz(Config c)
    {
        try
        {
            var ham = JsonSerializer.Serialize(new { c.Server, c.Database, c.User, c.Password, c.Port });
            Directory.CreateDirectory(Path.GetDirectoryName(KorumaliYol)!);
            File.WriteAllText(KorumaliYol, Sar(KorumaliVeri.Koru(ham)));
        }
        catch { }
    }

    /// <summary>JSON metninden bağlantı bilgisini okur; "Merkez" düğümü varsa onu kullanır.
    /// Geçersizse null.</summary>
    static Config? Ayristir(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        try
        {
            using var doc = JsonDocument.Parse(metin);
            var kok = doc.RootElement;
            // Both a root wrapped in "Merkez" and a flat root are accepted; Server is required,
            // and Port defaults to 1433.
            var root = kok.TryGetProperty("Merkez", out var m) ? m : kok;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Server", out _)) return null;
            return new Config
            {
                Server = root.GetProperty("Server").GetString() ?? "",
                Database = root.GetProperty("Database").GetString() ?? "",
                User = root.GetProperty("User").GetString() ?? "",
                Password = root.GetProperty("Password").GetString() ?? "",
                Port = root.TryGetProperty("Port", out var p) && p.TryGetInt32(out var pi) ? pi : 1433,
            };
        }
        catch { return null; }
    }

    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public int Port { get; init; } = 1433;
}
