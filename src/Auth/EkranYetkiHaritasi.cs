/*
 * Maps sidebar entries, each given as a module label and a menu name, to numeric screen IDs. It
 * then answers permission questions for the signed-in user from a permission matrix cached per
 * user. The fixed table pairs each (module, name) with a screen ID, and module labels get their
 * own IDs from the module catalog. Matris downloads the matrix on first use and keeps it for one
 * user at a time. ModulYetkili and Bitler both read through it, so a new download happens only
 * when the user changes or Temizle is called. When there is no session, the user has full rights,
 * or the download fails, the checks grant access instead of denying it.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Auth;

/// <summary>Merkezi ekran/işlem yetki haritasını kullanıcı bazında önbelleğe alır.</summary>
public static class EkranYetkiHaritasi
{
    // Sidebar (modül, ad) → merkezi ekran ID'si.
    private static readonly Dictionary<(string Modul, string Ad), int> Harita = new()
    {
        // Satış
        [("Satış", "Perakende Satış")] = 278,
        [("Satış", "Üye / Cari Kartlar")] = 287,
        [("Satış", "Stok Kartı")] = 280,
        [("Satış", "Stok Fiyat")] = 282,
        [("Satış", "Barkod Hazırla")] = 288,
        [("Satış", "Kasa Teslim")] = 321,
        [("Satış", "Fiş Yönetimi")] = 405,
        [("Satış", "Fatura")] = 406,
        [("Satış", "Satış Dashboard")] = 407,
        [("Satış", "Hesaplar (Cari)")] = 408,
        [("Satış", "Bakiye Yükleme Talepleri")] = 409,
        [("Satış", "Depo Fişleri")] = 410,
        [("Satış", "TUS Yönetim")] = 411,
        [("Satış", "Döviz Kuru")] = 412,
        [("Satış", "Satış Raporları")] = 413,
        // Muhasebe
        [("Muhasebe", "Muhasebe Fişleri")] = 19,
        [("Muhasebe", "Hesaplar (Cari)")] = 414,
        [("Muhasebe", "Fatura")] = 415,
        [("Muhasebe", "Sipariş")] = 416,
        [("Muhasebe", "Teklif")] = 417,
        [("Muhasebe", "Çek Senet Listesi")] = 418,
        [("Muhasebe", "Banka Ekstre")] = 419,
        [("Muhasebe", "Çek Karnesi")] = 420,
        [("Muhasebe", "Muhasebe Dashboard")] = 421,
        [("Muhasebe", "Stok Kartı")] = 422,
        [("Muhasebe", "Stok Fiyat")] = 423,
        [("Muhasebe", "Muhasebe Raporları")] = 424,
        [("Muhasebe", "Mutabakat")] = 481,
        [("Muhasebe", "Araç Yükleme Listesi")] = 522,
        // Restoran POS
        [("Restoran POS", "Adisyon POS Satış")] = 105,
        [("Restoran POS", "Departman / Salon")] = 111,
        [("Restoran POS", "Masa Tanımları")] = 112,
        [("Restoran POS", "Masa Planı")] = 425,
        [("Restoran POS", "Restoran Dashboard")] = 426,
        [("Restoran POS", "Restoran Raporları")] = 427,
        [("Restoran POS", "Üretim ve Aktarım")] = 428,
        [("Restoran POS", "Garson / Kasiyer")] = 173,
        [("Restoran POS", "Üye / Cari Kartlar")] = 182,
        [("Restoran POS", "Pos Yazıcı Nokta")] = 120,
        [("Restoran POS", "Departman Yazıcı")] = 189,
        [("Restoran POS", "Ürün Ek İlaveler")] = 325,
        [("Restoran POS", "İndirim Tanımları")] = 329,
        [("Restoran POS", "Menü Grupları")] = 324,
        [("Restoran POS", "Yiyecek İçecek Menüsü")] = 323,
        // Tur Bilet
        [("Tur Bilet", "Bölgeler")] = 350,
        [("Tur Bilet", "Beldeler")] = 351,
        [("Tur Bilet", "Rehberler")] = 365,
        [("Tur Bilet", "Şoförler")] = 352,
        [("Tur Bilet", "Araçlar")] = 378,
        [("Tur Bilet", "Oteller")] = 349,
        [("Tur Bilet", "Tur Programları")] = 354,
        [("Tur Bilet", "Acenteler")] = 348,
        [("Tur Bilet", "Rezervasyonlar")] = 353,
        // Halı Saha
        [("Halı Saha", "Saha Ajandası")] = 385,
        [("Halı Saha", "Rezervasyon Listesi")] = 386,
        [("Halı Saha", "Saha Tanımları")] = 387,
        [("Halı Saha", "Abonelikler")] = 388,
        [("Halı Saha", "Saha Raporu")] = 389,
        [("Halı Saha", "Genel Dashboard")] = 390,
        [("Halı Saha", "Hesaplar (Cari)")] = 391,
        [("Halı Saha", "Stok Kartı")] = 392,
        // İnşaat/Proje
        [("İnşaat Proje", "Sözleşmeler")] = 393,
        [("İnşaat Proje", "Bölüm Tanımları")] = 394,
        [("İnşaat Proje", "Yapılan İş Tanımları")] = 395,
        // Rent a Car
        [("Rent a Car", "Kiralamalar")] = 396,
        [("Rent a Car", "Kiralama Ajandası")] = 397,
        [("Rent a Car", "Araçlar")] = 398,
        [("Rent a Car", "Müşteriler")] = 399,
        [("Rent a Car", "Araç Gelir/Gider")] = 400,
        [("Rent a Car", "Raporlama")] = 401,
        [("Rent a Car", "Bölgeler")] = 402,
        [("Rent a Car", "Oteller")] = 403,
        [("Rent a Car", "Şoförler")] = 404,
        [("Satış", "Stok Sayımı")] = 429,
        [("Satış", "Terazi PLU Dosyası")] = 430,

        // Üretim
        [("Üretim", "Üretim Reçeteleri")] = 295,
        [("Üretim", "Üretim Fişleri")] = 296,
        [("Üretim", "Üretim Analizi")] = 436,
        [("Üretim", "Stok Kartı")] = 437,
        [("Üretim", "Depo Fişleri")] = 438,
        [("Üretim", "Siparişler")] = 439,
        [("Üretim", "Envanter Raporu")] = 440,
        [("Üretim", "Dönem Sonu Maliyet")] = 441,
        [("Üretim", "Satış Kârlılığı")] = 442,
        // Teknik Servis
        [("Teknik Servis", "Servis Formları")] = 443,
        [("Teknik Servis", "Teknik Servis Dashboard")] = 444,
        [("Teknik Servis", "Teknik Servis Raporları")] = 445,
        [("Teknik Servis", "Servis Durumları")] = 446,
        [("Teknik Servis", "Servis Görevlileri")] = 447,
        [("Teknik Servis", "Hizmet Sözleşmeleri")] = 448,
        [("Teknik Servis", "Sözleşme Faturaları")] = 449,
        [("Teknik Servis", "Fatura")] = 450,
        [("Teknik Servis", "Hesaplar (Cari)")] = 451,
        // Emlak/İnşaat
        [("Emlak İnşaat", "Emlak Satış")] = 452,
        [("Emlak İnşaat", "Emlak Kiralama")] = 453,
        [("Emlak İnşaat", "Satış Görüşmeleri")] = 454,
        [("Emlak İnşaat", "Emlak Durum Analizi")] = 455,
        [("Emlak İnşaat", "Proje Blokları")] = 456,
        [("Emlak İnşaat", "Proje Emlak Tipleri")] = 457,
        [("Emlak İnşaat", "Taşınmaz Türleri")] = 315,
        [("Emlak İnşaat", "Satış Temsilcileri")] = 310,
        [("Emlak İnşaat", "Hesaplar (Cari)")] = 460,
        // Spa
        [("Spa", "Spa Ajanda")] = 461,
        [("Spa", "Spa Gelir Analizi")] = 462,
        [("Spa", "Spa Kasa Raporu")] = 463,
        [("Spa", "Spa Komisyon (Prim) Raporu")] = 464,
        [("Spa", "Spa Hizmet Raporu")] = 465,
        [("Spa", "Hizmetler")] = 466,
        [("Spa", "Hizmet Grupları")] = 255,
        [("Spa", "Spa Görevlileri")] = 468,
        [("Spa", "Spa Mekanları")] = 469,
        [("Spa", "Oteller")] = 470,
        [("Spa", "Hesaplar (Cari)")] = 471,
        // Stok
        [("Stok", "Cariler")] = 472,
        [("Stok", "Stok Kartı")] = 473,
        [("Stok", "Stok Grupları")] = 474,
        [("Stok", "Fatura")] = 475,
        [("Stok", "Depo Fişleri")] = 476,
        [("Stok", "Sipariş")] = 477,
        [("Stok", "Teklif")] = 478,
        [("Stok", "Stok Sayımı")] = 479,
        [("Stok", "Stok Raporları")] = 480,
        [("Stok", "Cari Stok Anlaşmaları")] = 214,
        // İnsan Kaynakları
        [("İnsan Kaynakları", "Personeller")] = 483,
        [("İnsan Kaynakları", "Zimmetler")] = 484,
        [("İnsan Kaynakları", "SGK İşyerleri")] = 485,
        [("İnsan Kaynakları", "Departmanlar")] = 486,
        [("İnsan Kaynakları", "Pozisyonlar")] = 487,
        [("İnsan Kaynakları", "İK Tanımları")] = 488,
        [("İnsan Kaynakları", "İK Dashboard")] = 489,
        [("İnsan Kaynakları", "İK Raporları")] = 490,
        [("İnsan Kaynakları", "Ünvanlar")] = 491,
        [("İnsan Kaynakları", "Bordro Tanımları")] = 492,
        [("İnsan Kaynakları", "Bordro Parametreleri")] = 493,
        [("İnsan Kaynakları", "SGK Kanun Maddeleri")] = 494,
        [("İnsan Kaynakları", "SGK Meslek Kodları")] = 495,
        [("İnsan Kaynakları", "Mesai Tanımları")] = 496,
        [("İnsan Kaynakları", "Ek Ödeme / Kesinti")] = 497,
        [("İnsan Kaynakları", "Resmî Tatiller")] = 498,
        [("İnsan Kaynakları", "İzinler")] = 499,
        [("İnsan Kaynakları", "İzin Bakiyeleri")] = 500,
        [("İnsan Kaynakları", "İzin Türleri")] = 501,
        [("İnsan Kaynakları", "Vardiya Tanımları")] = 502,
        [("İnsan Kaynakları", "Vardiya Planlama")] = 503,
        [("İnsan Kaynakları", "PDKS Hareketleri")] = 504,
        [("İnsan Kaynakları", "PDKS Günlük Özet")] = 505,
        [("İnsan Kaynakları", "Puantaj")] = 506,
        [("İnsan Kaynakları", "Şantiye / Projeler")] = 507,
        [("İnsan Kaynakları", "Hakediş Takibi")] = 508,
        [("İnsan Kaynakları", "Hakediş Gün Kodları")] = 509,
        [("İnsan Kaynakları", "Personel Adayları")] = 510,
        [("İnsan Kaynakları", "Bordro")] = 511,
        [("İnsan Kaynakları", "Personel Avansları")] = 512,
        [("İnsan Kaynakları", "İcra / Nafaka")] = 513,
        [("İnsan Kaynakları", "Sabit Ek Ödeme / Kesintiler")] = 514,
        [("İnsan Kaynakları", "Dönem Ek Ödeme / Kesinti Girişi")] = 515,
        [("İnsan Kaynakları", "Kıdem / İhbar Tazminatı")] = 516,
        [("İnsan Kaynakları", "Bordro Raporları")] = 517,
        [("İnsan Kaynakları", "Hesap Pusulası Raporu")] = 518,
        [("İnsan Kaynakları", "Toplu Bordro Raporu")] = 519,
        [("İnsan Kaynakları", "Aylık İcmal Raporu")] = 520,
        [("İnsan Kaynakları", "İK Kod Listeleri")] = 521,
        // Genel Tanımlar
        [("Genel Tanımlar", "Kullanıcı Tanımları")] = 104,
        [("Genel Tanımlar", "Parametreler")] = 108,
    };

    // Modül etiketi → modül ekran ID'si.
    private static readonly Dictionary<string, int> ModulIdleri =
        AnaModulKatalogu.Moduller.ToDictionary(m => m.Item2, m => m.Item1);

    /// <summary>
    /// Lookup matches both strings exactly with default string equality, so a sidebar label that
    /// differs in case or spacing finds no ID. For example, ("Satış", "Fatura") yields 406 while
    /// ("Muhasebe", "Fatura") yields 415.
    /// </summary>
    public static bool EkranIdBul(string modul, string ad, out int ekranId) => Harita.TryGetValue((modul, ad), out ekranId);

    /// <summary>
    /// Matrix cached for one user only, mapping each screen ID to a map of named permission bits
    /// such as "EKRANAC"; null means nothing is cached yet or the last download failed.
    /// </summary>
    private static Dictionary<int, Dictionary<string, bool>>? _onbellek;
    /// <summary>
    /// User whose matrix is in the cache; -1 marks the cache as empty so that no real user ID
    /// matches it.
    /// </summary>
    private static int _onbellekKullanici = -1;
    /// <summary>
    /// Result with every flag false, returned whenever a known module or mapped screen has no
    /// granting entry.
    /// </summary>
    private static readonly EkranYetki Kapali = new(false, false, false, false, false, false, false, false);

    /// <summary>
    /// Drops the cached matrix so that the next check downloads it again, even for the same user.
    /// </summary>
    public static void Temizle()
    {
        _onbellek = null;
        _onbellekKullanici = -1;
    }

    /// <summary>Kullanıcı değiştiğinde matrisi yeniden indirir; indirilemezse null döner.</summary>
    private static Dictionary<int, Dictionary<string, bool>>? Matris(Kullanici k)
    {
        // Downloads when nothing is cached or the cache holds another user's matrix; a null left
        // by an earlier failure also triggers a new attempt on each call.
        if (_onbellek is null || _onbellekKullanici != k.NovaUserId)
        {
            // Any exception resets both fields, so a failed download is not remembered and the
            // callers fall back to open access. The user ID is recorded only after the service
            // call returns.
            try { _onbellek = KullaniciServis.YetkiMatrisi(k.NovaUserId); _onbellekKullanici = k.NovaUserId; }
            catch { _onbellek = null; _onbellekKullanici = -1; }
        }
        // Either the fresh matrix, the one already cached for this user, or null.
        return _onbellek;
    }

    /// <summary>Modülün EKRANAC bitine bakar; oturum yoksa, tam yetkiliyse, modül eşlenmemişse ya da matris indirilemediyse true.</summary>
    public static bool ModulYetkili(string modul)
    {
        var k = Oturum.Kullanici;
        // No session or a full-rights user skips the matrix entirely, so no download happens for
        // them.
        if (k is null || k.Yetki.TamYetki) return true;
        if (!ModulIdleri.TryGetValue(modul, out var mid)) return true; // eşlenmeyen modül → açık bırak
        var m = Matris(k);
        if (m is null) return true; // matris indirilemezse açık bırak
        // Access needs all three: an entry for the module ID, an "EKRANAC" key in it, and that key
        // set to true. A missing entry or a missing key denies.
        return m.TryGetValue(mid, out var bits) && bits.TryGetValue("EKRANAC", out var a) && a;
    }

    /// <summary>
    /// Resolves the permission flags for one sidebar entry. Order matters: the session and
    /// full-rights checks come first, then the matrix, then the module gate, then the screen
    /// itself.
    /// </summary>
    public static EkranYetki Bitler(string modul, string ad)
    {
        var k = Oturum.Kullanici;
        if (k is null || k.Yetki.TamYetki) return EkranYetki.Tam;
        var m = Matris(k);
        // Needed here because the screen lookup below reads the matrix directly. A failed download
        // gives Tam, the same open default that ModulYetkili uses.
        if (m is null) return EkranYetki.Tam; // matris indirilemezse açık bırak
        // ModulYetkili reads the same cached matrix, so this costs no second download. A module
        // whose EKRANAC bit is off closes all of its screens, whatever their own bits say.
        if (!ModulYetkili(modul)) return Kapali;
        // A name not in the table, such as ("Satış", "Yeni Ekran"), falls through to the last
        // return: it gets Kapali if the catalog knows "Satış", and Tam otherwise.
        if (EkranIdBul(modul, ad, out var eid))
        {
            // A mapped screen with no entry in the matrix is closed; when present, its bit map is
            // converted by EkranYetki.Bitlerden. For example, ("Satış", "Fatura") reads key 406.
            return m.TryGetValue(eid, out var d) ? EkranYetki.Bitlerden(d) : Kapali;
        }
        // Eşlenmemiş menü adı: modül biliniyorsa kapalı, değilse açık.
        return ModulIdleri.ContainsKey(modul) ? Kapali : EkranYetki.Tam;
    }

    /// <summary>
    /// Only the Ac flag of the resolved bits decides. It follows the same order as Bitler, so an
    /// unmapped name in a known module is denied.
    /// </summary>
    public static bool Yetkili(string modul, string ad) => Bitler(modul, ad).Ac;
}
