/*
 * Records field-level change history for a single table row and downloads refund-receipt files
 * from a remote web server. LogIzleme snapshots the row through LogServis.SatirOku when it is
 * constructed. After the caller's UPDATE, DuzeltLogla reads the row again on a background task,
 * diffs the two snapshots column by column, and writes one "DUZELT" entry through LogServis.Yaz.
 * TalvoViaApiServis keeps its connection settings in Ayarlar and holds one bearer token in a
 * static field shared by every call. It logs in lazily, and logs in again once when a download
 * gets 401.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data
{
    /// <summary>
    /// DÜZELT izi: oluşturulurken satırın eski hâlini okur; UPDATE sonrası DuzeltLogla
    /// değişen kolonları "KOLON : eski >> yeni" biçiminde LogServis'e yazar.
    /// Sessiz - hata atmaz, başarısız olursa UI tarafı etkilenmez.
    ///
    /// Kullanım:
    ///   var log = new LogIzleme("KASA", "CASHID", cashId);
    ///   ... UPDATE ...
    ///   log.DuzeltLogla();
    /// </summary>
    public sealed class LogIzleme
    {
        private readonly string _tablo;
        private readonly string _idKolon;
        private readonly string _dize;
        private readonly int _id;
        /// <summary>
        /// Column snapshot taken at construction. It stays null when SatirOku returns null, and
        /// DuzeltLogla then does nothing.
        /// </summary>
        private readonly Dictionary<string, object> _eski;

        internal LogIzleme(string tablo, string idKolon, int id)
        {
            _tablo = tablo;
            _idKolon = idKolon;
            _id = id;
            // The connection string is captured now, so the background comparison reads from the
            // same database as the snapshot even if the session changes before it runs.
            _dize = Oturum.Dize;
            // The snapshot must be taken before the UPDATE runs; constructing the object
            // afterwards would make old and new equal and nothing would be logged.
            _eski = LogServis.SatirOku(_dize, tablo, idKolon, id);
        }

        /// <summary>
        /// Sonraki UPDATE'ten SONRA çağrılır. Eski ve yeni kolonları karşılaştırır,
        /// farkları arka planda tek bir DUZELT kaydı olarak yazar.
        /// </summary>
        public void DuzeltLogla(string ekAciklama = null)
        {
            if (_eski == null) return;
            // Fire-and-forget: the caller never waits for the re-read or the log write, and
            // DuzeltLoglaSync swallows its own exceptions.
            System.Threading.Tasks.Task.Run(() => DuzeltLoglaSync(ekAciklama));
        }

        /// <summary>
        /// Iterates only the old snapshot's columns, so a column present only in the new read is
        /// ignored. Example: old NAME=A and SIFRE=x, new NAME=B and SIFRE=y gives "NAME : A
        /// &gt;&gt; B \ SIFRE : *** &gt;&gt; ***".
        /// </summary>
        private void DuzeltLoglaSync(string ekAciklama = null)
        {
            try
            {
                var yeni = LogServis.SatirOku(_dize, _tablo, _idKolon, _id);
                // Nothing is logged if the row can no longer be read.
                if (yeni == null) return;

                var parcalar = new List<string>();
                foreach (var (kolon, eskiDeger) in _eski)
                {
                    // ID, teknik ve UUID kolonlarını atla
                    if (kolon.Equals(_idKolon, StringComparison.OrdinalIgnoreCase)) continue;
                    // Audit columns such as ADD_DATE or EDIT_DATE change on every update; skipping
                    // them keeps an edit with no real change from producing a log entry.
                    if (AtlaOnek.Any(o => kolon.StartsWith(o, StringComparison.OrdinalIgnoreCase))) continue;
                    if (kolon.Contains("UUID", StringComparison.OrdinalIgnoreCase)) continue;
                    // Binary columns are never diffed or written into the text summary.
                    if (eskiDeger is byte[]) continue;

                    // A column missing from the new read is skipped rather than being reported as
                    // cleared.
                    if (!yeni.TryGetValue(kolon, out var yeniDeger)) continue;
                    if (yeniDeger is byte[]) continue;

                    var ne = LogServis.Normalize(eskiDeger);
                    var nn = LogServis.Normalize(yeniDeger);
                    // The comparison uses the normalized forms, so a column is reported only when
                    // those differ, and the same forms are what appear in the summary.
                    if (ne == nn) continue;

                    // Sifre/pas kolonları maskelenir
                    if (kolon.Contains("SIFRE", StringComparison.OrdinalIgnoreCase)
                        || kolon.Contains("PASS", StringComparison.OrdinalIgnoreCase))
                        parcalar.Add($"{kolon} : *** >> ***");
                    else
                        parcalar.Add($"{kolon} : {ne} >> {nn}");
                }

                // An update that changed only skipped or unchanged columns produces no log entry
                // at all.
                if (parcalar.Count == 0) return;
                var ozet = string.Join(" \\ ", parcalar);
                // An extra description is prefixed with the same separator, for example "Not \
                // NAME : A >> B".
                if (!string.IsNullOrEmpty(ekAciklama)) ozet = $"{ekAciklama} \\ {ozet}";

                LogServis.Yaz(_tablo, "DUZELT", ozet, _id);
            }
            catch { /* log sessiz; UI'a dokunma */ }
        }

        // ADD_/EDIT_/DEL_ ile başlayan ya da UUID içeren kolonlar + ID kolonu asla loglanmaz
        private static readonly string[] AtlaOnek = ["ADD_", "EDIT_", "DEL_"];
    }

    /// <summary>
    /// TalvoVia .NET web sunucusuna giriş + belge indirme.
    /// Ekstreden yatan iade talebinin dekont dosyasını LOG-OLAY-TAKIP'ten açabilmek içindir:
    /// bilgisayarda ayrı bir TalvoVia kurulumu olmasa bile dekont görülebilsin.
    /// Bağlantı ayarları (URL/e-posta/şifre) Ayarlar anahtarlarında tutulur; şifre korumalı yazılır.
    /// </summary>
    public static class TalvoViaApiServis
    {
        private const string AnahtarUrl = "TalvoViaUrl";
        private const string AnahtarEposta = "TalvoViaEposta";
        private const string AnahtarSifre = "TalvoViaSifre";

        /// <summary>
        /// Shared by every request. The 15-second timeout bounds the login and download calls,
        /// which block the caller's thread through GetResult.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// The bearer token is held in memory for the process lifetime. It is cleared when settings
        /// are saved and is replaced on each login.
        /// </summary>
        private static string? _token;

        public static bool Ayarli
        {
            get
            {
                var (url, eposta, sifre) = AyarlariOku();
                // All three settings must be non-empty for the connection to count as configured.
                return url.Length > 0 && eposta.Length > 0 && sifre.Length > 0;
            }
        }

        public static (string url, string eposta, string sifre) AyarlariOku()
        {
            var url = Ayarlar.Al(AnahtarUrl) ?? "";
            var eposta = Ayarlar.Al(AnahtarEposta) ?? "";
            // The password is stored protected and is passed through KorumaliVeri.Coz when read,
            // matching the KorumaliVeri.Koru call in AyarlariKaydet.
            var sifre = KorumaliVeri.Coz(Ayarlar.Al(AnahtarSifre));
            return (url, eposta, sifre);
        }

        public static void AyarlariKaydet(string url, string eposta, string sifre)
        {
            // Trailing slashes are removed so that appending "/api/..." does not produce a double
            // slash; for example " host/ " is stored as "host".
            Ayarlar.Yaz(AnahtarUrl, (url ?? "").Trim().TrimEnd('/'));
            Ayarlar.Yaz(AnahtarEposta, (eposta ?? "").Trim());
            Ayarlar.Yaz(AnahtarSifre, KorumaliVeri.Koru(sifre ?? ""));
            // Changing any setting forces the next download to log in again with the new
            // credentials.
            _token = null; // bilgiler değişti, eski token artık geçersiz
        }

        /// <summary>Yönetici olarak e-posta+şifre ile token alır.</summary>
        private static void GirisYap()
        {
            var (url, eposta, sifre) = AyarlariOku();
            if (url.Length == 0 || eposta.Length == 0 || sifre.Length == 0)
                throw new Exception("TalvoVia bağlantı ayarları (URL/E-posta/Şifre) tanımlı değil.");

            var gonder = new
            {
                rol = "yonetici",
                email = eposta,
                password = sifre
            };

            using var istek = new System.Net.Http.StringContent(
                System.Text.Json.JsonSerializer.Serialize(gonder),
                System.Text.Encoding.UTF8, "application/json");
            string yanitStr;
            try
            {
                // The HTTP status is not checked here; the body is parsed whatever the status, and
                // the outcome is decided from its JSON fields.
                yanitStr = Http.PostAsync(url + "/api/auth/login", istek).GetAwaiter().GetResult()
                    .Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new Exception("TalvoVia'e ulaşılamadı: " + ex.Message);
            }

            string hata = "Giriş reddedildi.";
            try
            {
                using var belge = System.Text.Json.JsonDocument.Parse(yanitStr);
                var kok = belge.RootElement;
                // Login succeeds only when "success" is the JSON literal true and "token" is a
                // string; any other shape falls through to the error path.
                if (kok.TryGetProperty("success", out var bas) && bas.ValueKind == System.Text.Json.JsonValueKind.True
                    && kok.TryGetProperty("token", out var tok) && tok.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    _token = tok.GetString();
                    return;
                }
                // The server's "message" text replaces the default rejection text when present. A
                // non-JSON body keeps the default text.
                if (kok.TryGetProperty("message", out var mesaj) && mesaj.ValueKind == System.Text.Json.JsonValueKind.String)
                    hata = mesaj.GetString() ?? hata;
            }
            catch { /* yanıt JSON değil */ }

            throw new Exception("TalvoVia girişi başarısız: " + hata);
        }

        /// <summary>Talebin dekont dosyasını API'den indirir. (byte[], content-type'a göre uzantı) döner.</summary>
        public static (byte[] dosya, string uzanti) DekontIndir(int talepId)
        {
            var (url, _, _) = AyarlariOku();
            if (url.Length == 0)
                throw new Exception("TalvoVia bağlantı ayarları tanımlı değil.");

            // The first download in the process, or the first after settings are saved, logs in
            // before requesting the file.
            if (_token == null)
                GirisYap();

            var (dosya, uzanti, kod) = DekontIsteAt(url, talepId);
            // Only one re-login and retry is made, so persistently rejected credentials end in the
            // HTTP error below instead of looping.
            if (kod == System.Net.HttpStatusCode.Unauthorized)
            {
                // token süresi dolmuş, bir kez yenileyip tekrar dene
                GirisYap();
                (dosya, uzanti, kod) = DekontIsteAt(url, talepId);
            }
            // Any final status other than 200 throws. A 404 gets its own message, and other codes
            // are shown with their number, for example "HTTP 500".
            if (kod != System.Net.HttpStatusCode.OK || dosya == null)
                throw new Exception(kod == System.Net.HttpStatusCode.NotFound
                    ? "Dekont dosyası bulunamadı (silinmiş olabilir)."
                    : $"Dekont indirilemedi (HTTP {(int)kod}).");

            return (dosya, uzanti);
        }

        private static (byte[]? dosya, string uzanti, System.Net.HttpStatusCode kod) DekontIsteAt(string url, int talepId)
        {
            using var istek = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                $"{url}/api/panel/yonetici/dekont/{talepId}");
            istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

            using var yanit = Http.SendAsync(istek).GetAwaiter().GetResult();
            // On a non-OK status no body is read; the status is returned so the caller can decide
            // whether to retry.
            if (yanit.StatusCode != System.Net.HttpStatusCode.OK)
                return (null, "", yanit.StatusCode);

            var dosya = yanit.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var icerikTipi = yanit.Content.Headers.ContentType?.MediaType ?? "";
            // The extension comes from the response content type; for example image/jpeg becomes
            // ".jpg", and an unknown or missing type becomes ".bin".
            var uzanti = icerikTipi switch
            {
                "application/pdf" => ".pdf",
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                _ => ".bin",
            };
            return (dosya, uzanti, yanit.StatusCode);
        }
    }
}
