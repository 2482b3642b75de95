/*
 * Holds the single logged-in session in static properties: the user, connection string, database
 * type, maintenance and offline flags, and the offline module set. Data-layer callers take Dize
 * from here, so it stays empty until Baslat runs. Baslat fills every field and then notifies
 * subscribers. Bitir resets the same fields and clears temporary configuration.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Auth;

/// <summary>Tek aktif oturum. Bağlantı dizgisi burada taşınır (veri katmanı her çağrıda ister).</summary>
public static class Oturum
{
    public static Kullanici? Kullanici { get; private set; }
    public static string Dize { get; private set; } = "";
    public static int DbTuru { get; private set; }
    /// <summary>
    /// Falls back to Yetki.Bos, an all-false permission set, when no user is logged in.
    /// </summary>
    public static Yetki Yetki => Kullanici?.Yetki ?? Yetki.Bos;

    public static bool BakimYerelSayilir { get; private set; }
    public static bool GirisYapildi => Kullanici is not null;

    public static bool OfflineGirisMi { get; private set; }

    /// <summary>Offline girişte önbellekteki aktif modüller; online girişte boş set.</summary>
    public static System.Collections.Generic.HashSet<int> OfflineAktifModuller { get; private set; } = new();

    /// <summary>Kullanıcı/yetki/lisans değişince formların kendini tazelemesi için.</summary>
    public static event Action? KullaniciDegisti;

    public static void Baslat(Kullanici kullanici, string dize, int dbTuru, bool bakimYerelSayilir,
                              bool offlineGirisMi = false, System.Collections.Generic.HashSet<int>? offlineAktifModuller = null)
    {
        Kullanici = kullanici; Dize = dize; DbTuru = dbTuru; BakimYerelSayilir = bakimYerelSayilir;
        OfflineGirisMi = offlineGirisMi;
        // A null module set becomes an empty one, so readers never get null.
        OfflineAktifModuller = offlineAktifModuller ?? new();
        // Raised after all fields are assigned, so handlers see the complete new session.
        KullaniciDegisti?.Invoke();
    }

    public static void Bitir()
    {
        Kullanici = null; Dize = ""; DbTuru = 0; BakimYerelSayilir = false;
        OfflineGirisMi = false; OfflineAktifModuller = new();
        Data.Config.OturumGeciciTemizle();
    }
}
