/*
 * Synchronous client for a remote order service over HTTP with JSON, configured from TsmAyar.
 * Callers use public methods for login, match lookup and order add, update, delete and
 * mark-processed, and each of these goes through Iste, which fetches a bearer token on demand via
 * Token and GirisYap, sends the request with Gonder and retries once after a 401. Any non-2xx
 * reply is turned into a TsmHata by HataUret, while network failures become a TsmHata with status
 * 0. The cached token and its expiry are static state shared by every caller and guarded by Kilit.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeMex.Masaustu.Satis;

public static class TsmApi
{
    /// <summary>
    /// A single shared client serves all requests; a request that runs past 20 seconds throws
    /// inside Gonder and is reported as status 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Used for request bodies and replies. Because null properties are left out when writing,
    /// setting istek.Id to null removes the id field from the body entirely.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, // Model/Id → model/id
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Guards _token and _tokenBitis so they are always read and written together.
    /// </summary>
    private static readonly Object Kilit = new();
    private static string? _token;
    private static DateTime _tokenBitis = DateTime.MinValue;

    public static void TokenSifirla()
    {
        lock (Kilit) { _token = null; _tokenBitis = DateTime.MinValue; }
    }

    /// <summary>"id" alanı metin ya da sayı olarak gelebilir; ikisi de metne çevrilir.</summary>
    internal static string IdMetni(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => e.GetRawText(),
        _ => "",
    };

    /// <summary>TSM'ye giriş yapar. 200 olmadan token set edilmez — hata fırlatır.</summary>
    public static void GirisYap(string adres, string kullanici, string sifre)
    {
        // Rejects empty credentials before any network call, reporting them as a 400.
        if (kullanici.Length == 0 || sifre.Length == 0)
            throw new TsmHata(400, "TSM kullanıcı adı/şifre tanımlı değil.");
        // Serialized without the Json options, so the property names go out as Username and
        // Password.
        var govde = JsonSerializer.Serialize(new { Username = kullanici, Password = sifre });
        // Login is sent without a token.
        var (durum, metin) = Gonder(HttpMethod.Post, adres.TrimEnd('/') + "/api/login", govde, null);
        if (durum != System.Net.HttpStatusCode.OK)
            throw HataUret(durum, metin, "TSM girişi reddedildi");
        using var doc = JsonDocument.Parse(metin);
        var kok = doc.RootElement;
        string? accessToken = null;
        // Reads "accessToken" first and falls back to "token" only when the first is missing or
        // empty.
        if (kok.TryGetProperty("accessToken", out var t) && t.ValueKind == JsonValueKind.String)
            accessToken = t.GetString();
        if (string.IsNullOrEmpty(accessToken) && kok.TryGetProperty("token", out var t2) && t2.ValueKind == JsonValueKind.String)
            accessToken = t2.GetString();
        if (string.IsNullOrEmpty(accessToken))
            throw new TsmHata(500, "TSM girişi: cevapta token yok.");
        // Defaults to 3600 seconds when expiresIn is missing or not an int. The token expires 60
        // seconds early, with a floor of 120 seconds before that cut: expiresIn 3600 keeps it for
        // 3540 s, and expiresIn 30 keeps it for 60 s.
        var ttl = kok.TryGetProperty("expiresIn", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        lock (Kilit) { _token = accessToken; _tokenBitis = DateTime.Now.AddSeconds(Math.Max(120, ttl) - 60); }
    }

    /// <summary>
    /// Returns the cached token while it is still valid. Otherwise it logs in with the stored
    /// settings, even when the request itself targets an overriding address.
    /// </summary>
    private static string Token()
    {
        lock (Kilit)
            if (_token != null && DateTime.Now < _tokenBitis) return _token;
        // Kilit dışında: GirisYap'ın kendisi de kilit alıyor
        GirisYap(TsmAyar.Adres, TsmAyar.Kullanici, TsmAyar.Sifre);
        lock (Kilit) return _token!;
    }

    // ----------------------- Eşleşmeler -----------------------

    /// <summary>VKN'in seçilebilir entegrasyon bağlantıları. Ayar ekranında bağlantı/kullanıcı
    /// denemek için <paramref name="adres"/> verilir (kayıtlı adresi ezer).</summary>
    public static List<TsmEslesme> Eslesmeler(string vkn, string? adres = null) =>
        Iste<List<TsmEslesme>>(HttpMethod.Get,
            "/api/getMatches" + Sorgu(("vkn", vkn)), null, adres) ?? new();

    /// <summary>Seçili eşleşmenin CSN'leri. Sonuç adres/VKN/eşleşme anahtarıyla önbellekte
    /// tutulur; bu anahtar değişince yeniden alınır.</summary>
    public static List<string> EslesmeCsnleri()
    {
        // Changing the stored address, VKN or MatchId changes the key, which forces a refetch.
        var cacheKey = $"{TsmAyar.Adres}|{TsmAyar.Vkn}|{TsmAyar.MatchId}";
        // A cached empty list also counts as a hit, for example when the match id was not found.
        if (_eslesmeCsn is { } onbellek && onbellek.eslesmeKey == cacheKey)
            return onbellek.keys;
        var hesaplanan = new List<string>();
        try
        {
            // With an empty VKN no request is made, and an empty list is cached.
            if (TsmAyar.Vkn.Length > 0)
                hesaplanan = Eslesmeler(TsmAyar.Vkn)
                    .FirstOrDefault(m => m.Id == TsmAyar.MatchId)?.Csn ?? new List<string>();
        }
        catch { return hesaplanan; }  // geçici hata — önbelleğe YAZILMAZ, bir sonraki çağrıda yeniden denenir
        _eslesmeCsn = (cacheKey, hesaplanan);
        return hesaplanan;
    }
    private static (string eslesmeKey, List<string> keys)? _eslesmeCsn;

    // ----------------------- Siparişler -----------------------

    public static TsmSayfa Siparisler(string matchId, string? durum = null, int? no = null, int sayfa = 1, int boyut = 100) =>
        Iste<TsmSayfa>(HttpMethod.Get, "/api/getOrders" + Sorgu(
            ("matchId", matchId), ("status", durum),
            ("no", no?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("pageNumber", sayfa.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("pageSize", boyut.ToString(System.Globalization.CultureInfo.InvariantCulture))), null) ?? new TsmSayfa();

    /// <summary>
    /// Returns null when the reply body is empty.
    /// </summary>
    public static TsmSiparis? SiparisGetir(string id) =>
        Iste<TsmSiparis>(HttpMethod.Get, "/api/getOrderById" + Sorgu(("id", id)), null);

    public static TsmSiparis SiparisEkle(TsmSiparisIstek istek)
    {
        // Clearing Id keeps the field out of the addOrder body.
        istek.Id = null;
        return Iste<TsmSiparis>(HttpMethod.Post, "/api/addOrder",
                   JsonSerializer.Serialize(istek, Json)) ?? throw new TsmHata(500, "addOrder boş cevap döndü.");
    }

    public static TsmSiparis SiparisGuncelle(string id, TsmSiparisIstek istek)
    {
        // Id is set only for this call. The finally block resets it to null whether the call
        // succeeds or fails.
        istek.Id = id;
        try
        {
            return Iste<TsmSiparis>(HttpMethod.Post, "/api/updateOrder",
                       JsonSerializer.Serialize(istek, Json)) ?? throw new TsmHata(500, "updateOrder boş cevap döndü.");
        }
        finally { istek.Id = null; }
    }

    /// <summary>
    /// The reply is discarded, but HTTP errors still throw.
    /// </summary>
    public static void SiparisSil(string id) =>
        Iste<JsonElement>(HttpMethod.Post, "/api/deleteOrder", JsonSerializer.Serialize(new { id }, Json));

    /// <summary>Tamamlandı (yeşil) olarak işaretler. CSN adayları verilirse sırayla denenir;
    /// 400 dönen aday atlanıp sıradakine geçilir.</summary>
    public static void IslendiIsaretle(string id, IEnumerable<string>? csnAdaylari = null)
    {
        // Blank entries are dropped, values trimmed, and duplicates removed ignoring case, keeping
        // the first. For example [" A1", "a1", "", "B2"] becomes ["A1", "B2"].
        var adaylar = (csnAdaylari ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no candidates, the request is sent without a csn.
        if (adaylar.Count == 0)
        {
            Iste<JsonElement>(HttpMethod.Post, "/api/markOrderProcessed", JsonSerializer.Serialize(new { id }, Json));
            return;
        }
        TsmHata? son = null;
        // The first success returns. A 400 moves on to the next candidate, and any other error
        // propagates at once.
        foreach (var csn in adaylar)
            try
            {
                Iste<JsonElement>(HttpMethod.Post, "/api/markOrderProcessed",
                    JsonSerializer.Serialize(new { id, csn }, Json));
                return;
            }
            catch (TsmHata h) when (h.Durum == 400) { son = h; }  // CSN hatası → sıradaki aday
        // Reached only when every candidate got a 400, so son holds the last one.
        throw son!;
    }

    // ----------------------- Çekirdek -----------------------

    /// <summary>adres verilirse kayıtlı adres yerine o kullanılır. 401'de token sıfırlanıp
    /// istek bir kez yeniden gönderilir; 2xx dışı cevap TsmHata olarak fırlatılır.</summary>
    private static T? Iste<T>(HttpMethod yontem, string yol, string? govde, string? adres = null)
    {
        // The override address is trimmed of a trailing slash; the stored address is used as it
        // is.
        var url = (adres?.TrimEnd('/') ?? TsmAyar.Adres) + yol;
        var (durum, metin) = Gonder(yontem, url, govde, Token());
        // Only one retry. A second 401 falls through to the status check and throws.
        if (durum == HttpStatusCode.Unauthorized)
        {
            TokenSifirla();
            (durum, metin) = Gonder(yontem, url, govde, Token());
        }
        // The query string is cut from the path used as the message prefix.
        if ((int)durum < 200 || (int)durum > 299)
            throw HataUret(durum, metin, "TSM " + yol.Split('?')[0]);
        // An empty body yields null for reference types and a default JsonElement for JsonElement.
        if (string.IsNullOrWhiteSpace(metin))
            return default;
        // The element is cloned because doc is disposed on return. Unparseable text yields default
        // rather than an error.
        if (typeof(T) == typeof(JsonElement))
        {
            try
            {
                using var doc = JsonDocument.Parse(metin);
                return (T)(object)doc.RootElement.Clone();
            }
            catch { return default; }
        }
        // Malformed JSON here throws a JsonException, not a TsmHata.
        return JsonSerializer.Deserialize<T>(metin, Json);
    }

    /// <summary>HTTP round-trip; bağlantı hatasını TsmHata'ya çevirir.</summary>
    private static (HttpStatusCode durum, string metin) Gonder(HttpMethod yontem, string url, string? govde, string? token)
    {
        using var istek = new HttpRequestMessage(yontem, url);
        if (token != null)
            istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (govde != null)
            istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
        try
        {
            // Blocks on the async send. Status 0 in the TsmHata marks that no HTTP response was
            // received.
            using var cevap = Http.SendAsync(istek).GetAwaiter().GetResult();
            var metin = cevap.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (cevap.StatusCode, metin);
        }
        catch (Exception ex)
        {
            throw new TsmHata(0, "TSM'ye ulaşılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the error but does not throw it. The message is taken from "detail", then "title",
    /// then "message". A JSON string body is used as it is, and a body that is not JSON is cut to
    /// its first 200 characters.
    /// </summary>
    private static TsmHata HataUret(HttpStatusCode durum, string metin, string onEk)
    {
        var mesaj = "";
        try
        {
            using var doc = JsonDocument.Parse(metin);
            var kok = doc.RootElement;
            string Al(string ad) =>
                kok.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            if (kok.ValueKind == JsonValueKind.Object)
            {
                mesaj = Al("detail");
                if (mesaj.Length == 0) mesaj = Al("title");
                if (mesaj.Length == 0) mesaj = Al("message");
                // Field errors are appended as "name: value" pairs joined by "; ", for example
                // "Invalid input Csn: [\"bad\"]". When there is no base message, the leading space
                // is trimmed later.
                if (kok.TryGetProperty("errors", out var hatalar) && hatalar.ValueKind == JsonValueKind.Object)
                    mesaj = mesaj + " " + string.Join("; ", hatalar.EnumerateObject().Select(p => p.Name + ": " + p.Value.ToString()));
            }
            else if (kok.ValueKind == JsonValueKind.String)
                mesaj = kok.GetString() ?? "";
        }
        catch
        {
            mesaj = metin.Length > 200 ? metin.Substring(0, 200) : metin;
        }
        // Example result: "TSM /api/getOrders (HTTP 404): Not found".
        return new TsmHata((int)durum, $"{onEk} (HTTP {(int)durum}): {mesaj.Trim()}");
    }

    /// <summary>
    /// Pairs with a null or empty value are skipped, and only values are URL-escaped. ("vkn","12
    /// 3") and ("status",null) give "?vkn=12%203", and when no pair has a value the result is an
    /// empty string.
    /// </summary>
    private static string Sorgu(params (string ad, string? deger)[] p)
    {
        var parcalar = p.Where(x => !string.IsNullOrEmpty(x.deger))
            .Select(x => x.ad + "=" + Uri.EscapeDataString(x.deger!));
        var sorgu = string.Join("&", parcalar);
        return sorgu.Length != 0 ? "?" + sorgu : "";
    }
}
