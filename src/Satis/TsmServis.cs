/*
 * Holds the TSM integration's settings and the data shapes its API calls exchange. TsmAyar reads
 * each setting through Ayarlar on every access and writes them back in Kaydet, storing the
 * password only in the form returned by KorumaliVeri.Koru. Hazir combines the firm parameter, this
 * computer's sync flag, account, password and match id into one check to make before any call.
 * Kaydet ends by resetting the TsmApi token so later calls do not reuse one from the previous
 * account. TsmHata carries an HTTP status, and the remaining classes are the request, order,
 * payment, receipt, match and page shapes.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // ━━ Entegrasyon ayarları ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
    /// <summary>Parametreler üzerinden saklanır (Ayarlar.Yaz) — ayrı bir parametre
    /// tablosuna gerek kalmadan sonraki oturumlarda da hatırlanır.</summary>
    public static class TsmAyar
    {
        /// <summary>TSM test adresi — adres ayarı boşsa varsayılan olarak kullanılır.</summary>
        public const string TestAdres = "https://tsmtest.inpos.com.tr";

        // FirmaAktif'in baktığı firma parametresinin adı.
        public const string FirmaParametre = "TSM Mobil Ödeme";

        /// <summary>
        /// Ayarlar keys for each setting; readers and Kaydet must use the same names, or saved
        /// values are not found on the next read.
        /// </summary>
        private const string KAdres = "TsmAdres", KKullanici = "TsmKullanici", KSifre = "TsmSifre",
                             KVkn = "TsmVkn", KMatchId = "TsmMatchId", KMatchAd = "TsmMatchAd", KCsn = "TsmCsn",
                             KSenkron = "TsmSenkronPc", KAralik = "TsmAralikSn";

        public static string Adres      => ((Ayarlar.Al(KAdres)    is { Length: > 0 } a ? a : TestAdres)).TrimEnd('/');
        public static string Kullanici  => Ayarlar.Al(KKullanici) ?? "";
        /// <summary>
        /// Stored text is decoded with KorumaliVeri.Coz, the counterpart of Koru in Kaydet; a value
        /// written without Koru is not in the form Coz is given elsewhere.
        /// </summary>
        public static string Sifre      => KorumaliVeri.Coz(Ayarlar.Al(KSifre));
        public static string Vkn        => Ayarlar.Al(KVkn) ?? "";
        public static string MatchId    => Ayarlar.Al(KMatchId) ?? "";
        public static string MatchAd    => Ayarlar.Al(KMatchAd) ?? "";
        /// <summary>Ayarlarda virgülle saklanan cSN listesi.</summary>
        public static List<string> CsnListe => (Ayarlar.Al(KCsn) ?? "")
            .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// The raw comma-joined text, unsplit, unlike CsnListe which drops blank entries.
        /// </summary>
        public static string CsnMetin   => Ayarlar.Al(KCsn) ?? "";

        /// <summary>Bu bilgisayar senkron çalışsın mı.</summary>
        public static bool SenkronPc  => Ayarlar.Al(KSenkron) == "1";
        /// <summary>Sipariş çekme sıklığı (sn) — varsayılan 10; 5-120 aralığına
        /// sıkıştırılır.</summary>
        public static int  AralikSn   => Math.Clamp(Ayarlar.Tam(KAralik, 10), 5, 120);

        /// <summary>Firma parametresi açık mı (varsayılan kapalı).</summary>
        public static bool FirmaAktif => ParamServis.Bool(FirmaParametre, false);

        /// <summary>Tam ayarlanmış mı (çağrı yapmadan önce kapı): firma açık + senkron
        /// bu bilgisayarda + hesap/şifre + şube seçilmiş.</summary>
        public static bool Hazir => FirmaAktif && SenkronPc
            && Kullanici.Length > 0 && Sifre.Length > 0 && MatchId.Length > 0;

        /// <summary>Entegrasyon ayarlarını kaydeder ve eski token'ı sıfırlar.</summary>
        public static void Kaydet(string adres, string kullanici, string sifre,
                                  string vkn, string matchId, string matchAd, string csn,
                                  bool senkronPc, int aralikSn)
        {
            // Trimming here matches the TrimEnd in Adres, so the saved and read forms of the
            // address agree.
            Ayarlar.Yaz(KAdres,      (adres ?? "").Trim().TrimEnd('/'));
            Ayarlar.Yaz(KKullanici,  (kullanici ?? "").Trim());
            Ayarlar.Yaz(KSifre,      KorumaliVeri.Koru(sifre ?? ""));     // korumalı — düz metin değil
            Ayarlar.Yaz(KVkn,        (vkn ?? "").Trim());
            Ayarlar.Yaz(KMatchId,    (matchId ?? "").Trim());
            Ayarlar.Yaz(KMatchAd,    (matchAd ?? "").Trim());
            // Blank and padded entries are removed before joining: " A, ,B " is saved as "A,B".
            Ayarlar.Yaz(KCsn,        string.Join(",", (csn ?? "").Split(',')
                                     .Select(x => x.Trim()).Where(x => x.Length > 0)));
            Ayarlar.Yaz(KSenkron,    senkronPc ? "1" : "0");
            // Clamped on write and again in AralikSn on read, so 200 is saved as 120 and 3 as 5.
            Ayarlar.Yaz(KAralik,     Math.Clamp(aralikSn, 5, 120));
            // Runs after every write, so the token is dropped even when only the interval changed.
            TsmApi.TokenSifirla();          // hesap değiştiyse eski token artık geçersiz
        }
    }

    /// <summary>API/taşıma hatası — Durum: HTTP kodu, ya da 0 = belirsiz (sinyal yok):
    /// çağıran taraf bunu "gitti mi hiç anlayamıyoruz" kabul edip kuyruğa atabilmeli.</summary>
    public sealed class TsmHata : Exception
    {
        /// <summary>
        /// HTTP status code, or 0 when no response was seen.
        /// </summary>
        public int Durum { get; }
        public TsmHata(int durum, string mesaj) : base(mesaj) { Durum = durum; }
        /// <summary>
        /// True only for Durum 0; the caller cannot tell whether the request reached the server.
        /// </summary>
        public bool Belirsiz => Durum == 0;
    }

    // ━━ DTO'lar ━━
    public sealed class TsmSiparisIstek
    {
        public string? Id { get; set; }
        public string MatchId { get; set; } = "";
        public List<string>? Csn { get; set; }
        public string Name { get; set; } = "";
        public int No { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? SubtotalAmount { get; set; }
        public decimal? DiscountAmount { get; set; }
        public string? Note { get; set; }
        public List<TsmKalem> Items { get; set; } = new();
    }

    /// <summary>Sipariş satırı.</summary>
    public sealed class TsmKalem
    {
        public string Name { get; set; } = "";
        public decimal UnitPrice { get; set; }
        public int Vat { get; set; }
        public decimal? Quantity { get; set; }
        public string? Barcode { get; set; }
        public string? Unit { get; set; }
        public decimal? DiscountAmount { get; set; }
        public int? Section { get; set; }
    }

    public sealed class TsmSiparis
    {
        /// <summary>
        /// Kept as a raw JsonElement because the id may be a number or a string; use IdMetin for a
        /// text form.
        /// </summary>
        public JsonElement Id { get; set; }          // long ya da string olabilir
        /// <summary>
        /// JsonIgnore keeps this derived text out of serialized output; the conversion is done by
        /// TsmApi.IdMetni.
        /// </summary>
        [JsonIgnore] public string IdMetin => TsmApi.IdMetni(Id);

        public int No { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Sipariş durumu.</summary>
        public string Status { get; set; } = "";
        public string? CreatedAt { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? SubtotalAmount { get; set; }
        public string? MatchId { get; set; }
        public List<string>? Csn { get; set; }
        public string? Note { get; set; }
        public List<TsmKalem>? Items { get; set; }
        public List<TsmOdeme>? Payments { get; set; }
        public TsmFisBilgi? Receipt { get; set; }       // sipariş fişi bilgisi
    }

    public sealed class TsmOdeme
    {
        public string? Type { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// Left as a raw JsonElement so each payment type's details can be read by its own
        /// consumer.
        /// </summary>
        public JsonElement Details { get; set; }       // içeriği ödeme tipine göre değişir
    }

    /// <summary>Fiş kimlik bilgileri.</summary>
    public sealed class TsmFisBilgi
    {
        public string? No { get; set; }
        public string? ZNo { get; set; }
        public string? EruNo { get; set; }
        public string? Date { get; set; }
    }

    /// <summary>Eşleşme (şube) satırı.</summary>
    public sealed class TsmEslesme
    {
        public string Id { get; set; } = "";
        public string TaxPayerNo { get; set; } = "";
        public string TaxPayerTitle { get; set; } = "";
        public string Name { get; set; } = "";
        public string? BranchTitle { get; set; }
        public List<string>? Csn { get; set; }

        public override string ToString()
        {
            // A blank BranchTitle falls back to Name; with two devices the text becomes "Name  (2
            // cihaz)", and with a null or empty Csn only the name is shown.
            string ad = string.IsNullOrWhiteSpace(BranchTitle) ? Name : BranchTitle!;
            return Csn?.Count > 0 ? $"{ad}  ({Csn.Count} cihaz)" : ad;
        }
    }

    /// <summary>
    /// One page of orders together with the paging counts returned alongside it.
    /// </summary>
    public sealed class TsmSayfa
    {
        public List<TsmSiparis> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
    }
}
