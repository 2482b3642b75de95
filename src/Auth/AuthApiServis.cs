/*
 * Posts the firm code, user name and password as JSON to each login address in turn and turns the
 * reply into an ApiGirisYaniti. GirisDene blocks on the shared HttpClient and skips addresses
 * whose request throws. It stops at the first reply Ayristir can read, whether that reply accepts
 * or rejects. Ayristir relies on Al, Tam and Tar to read fields leniently.
 */
using System.Net.Http;
using System.Text.Json;

namespace ElmeMex.Masaustu.Auth;

/// <summary>
/// Giriş doğrulaması /api/auth/login üzerinden.
/// </summary>
internal static class AuthApiServis
{
    /// <summary>Küçük zaman aşımı; kapalıysa null dönülür.</summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(6),
    };

    /// <summary>
    /// Returns null when every address failed or sent an unreadable reply. An explicit rejection
    /// comes back as a result with Basarili false.
    /// </summary>
    public static ApiGirisYaniti? GirisDene(string firmaKodu, string kullaniciKodu, string sifre)
    {
        var istekGovdesi = JsonSerializer.Serialize(new
        {
            firmakodu = firmaKodu,
            kullaniciadi = kullaniciKodu,
            sifre = sifre,
        });

        foreach (var kok in ApiUclari.Adresler)
        {
            string metin;
            try
            {
                using var icerik = new StringContent(istekGovdesi, System.Text.Encoding.UTF8, "application/json");
                // Blocks the calling thread for up to the 6-second timeout. The HTTP status is not
                // checked, so an error response body is passed to Ayristir as well.
                using var yanit = Http.PostAsync(kok.TrimEnd('/') + "/api/auth/login", icerik).GetAwaiter().GetResult();
                metin = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // A timeout or connection error moves on to the next address.
                continue;
            }

            var sonuc = Ayristir(metin);
            // Olumsuz yanıt = kesin yanıt, DİĞER adrese GİTME.
            if (sonuc != null)
                return sonuc;
        }

        return null;
    }

    private static ApiGirisYaniti? Ayristir(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        try
        {
            using var belge = JsonDocument.Parse(metin);
            var kok = belge.RootElement;

            // Only a JSON true counts as success. A string "true" or the number 1 is treated as a
            // rejection.
            bool basari = kok.TryGetProperty("success", out var basariEleman) && basariEleman.ValueKind == JsonValueKind.True;
            string mesaj = kok.TryGetProperty("message", out var mesajEleman) ? (mesajEleman.GetString() ?? "") : "";

            if (!basari)
                return new ApiGirisYaniti { Basarili = false, Mesaj = mesaj.Length > 0 ? mesaj : "Giriş reddedildi." };

            // A success reply without a kullanici object counts as unreadable, so the next address
            // is tried.
            if (!kok.TryGetProperty("kullanici", out var k) || k.ValueKind != JsonValueKind.Object)
                return null;

            // A missing dbturu gives 0. If dbturu arrives as a JSON string, TryGetInt32 throws and
            // the catch returns null.
            int dbTuru = k.TryGetProperty("dbturu", out var dt) && dt.TryGetInt32(out var d) ? d : 0;

            string? merkezServer = null, merkezDb = null, merkezUser = null, merkezPass = null;
            int? merkezPort = null;
            // The merkez fields stay null unless merkez is an object. A fractional port leaves
            // MerkezPort null.
            if (k.TryGetProperty("merkez", out var mz) && mz.ValueKind == JsonValueKind.Object)
            {
                merkezServer = Al("server", mz);
                merkezDb = Al("database", mz);
                merkezUser = Al("user", mz);
                merkezPass = Al("password", mz);
                if (mz.TryGetProperty("port", out var p) && p.TryGetInt32(out var portDeger))
                    merkezPort = portDeger;
            }

            return new ApiGirisYaniti
            {
                Basarili     = true,
                Mesaj        = "Giriş başarılı.",
                DbTuru       = dbTuru,
                YerelSql     = Al("yerelsql", k),
                YerelDb      = Al("yerelsqldb", k),
                YerelUser    = Al("yerelsqluser", k),
                YerelPass    = Al("yerelsqlpass", k),
                UzakSql      = Al("uzaksql", k),
                Aktif        = Tam("aktif", k),
                UyariMesaji  = Al("uyarimesaji", k) ?? "",
                DemoModu     = Tam("demomodu", k),
                DemoBitis    = Tar("demobitistarih", k),
                UyelikBitis  = Tar("uyelikbitis", k),
                MerkezServer = merkezServer,
                MerkezDatabase = merkezDb,
                MerkezUser   = merkezUser,
                MerkezPassword = merkezPass,
                MerkezPort   = merkezPort,
            };
        }
        catch
        {
            // Malformed JSON, or a root that is not an object, ends up here as null.
            return null;
        }
    }

    /// <summary>
    /// Returns a value only for JSON strings. Numbers, null and missing keys all give null.
    /// </summary>
    private static string? Al(string ad, JsonElement kok)
        => kok.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>bool / int / "1"-"true" ayrıştırması; yok ⇒ false.</summary>
    private static bool Tam(string ad, JsonElement kok)
    {
        if (!kok.TryGetProperty(ad, out var e))
            return false;
        // For example, 2 gives true, while 0 and 1.5 give false. "True" also gives false, because
        // the string match is exact and case-sensitive.
        return e.ValueKind switch
        {
            JsonValueKind.True   => true,
            JsonValueKind.Number => e.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => e.GetString() is "1" or "true",
            _                    => false,
        };
    }

    /// <summary>ISO-8601 tarih; boş/bozuk ⇒ null.</summary>
    private static DateTime? Tar(string ad, JsonElement kok)
    {
        if (!kok.TryGetProperty(ad, out var e) || e.ValueKind != JsonValueKind.String)
            return null;
        // With RoundtripKind, a trailing Z is kept as UTC and a value without an offset stays
        // unspecified. Unparseable text gives null.
        return DateTime.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null;
    }
}
