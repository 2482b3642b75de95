/*
 * Holds a fixed catalog of report and definition screens and turns one group of it at a time into
 * clickable tiles. Each entry is built from a group name, an icon, a title, a subtitle, a color, a
 * string key and a lambda that creates a form. KarolariEkle filters the catalog by group, drops
 * entries the user is not authorized for, and wires each tile to a caller-supplied open action and
 * to the favorites store. Favoriler keeps pinned names in one setting as a pipe-separated list,
 * loads it on first use, and raises a static event on every toggle so every live tile with that
 * title refreshes its star. Favorites are matched by display title, so renaming an entry's title
 * loses its existing pin.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms.Restoran;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Raporlar kataloğu — karolar sekme sırasına göre ve gruplara ayrılmış halde listeler.</summary>
public static class RaporKatalogu
{
    /// <summary>
    /// These strings are both the group labels and the values Grup compares with plain string
    /// equality, so callers must pass these exact constants; a misspelled group yields no tiles
    /// rather than an error. GrupGenel's value is also the stored favorite entry that Favoriler
    /// replaces during its one-time migration.
    /// </summary>
    public const string GrupGenel = "Raporlar";
    public const string GrupMuhasebe = "Muhasebe Raporları";
    public const string GrupStok = "Stok Raporları";
    public const string GrupTeknikServis = "Teknik Servis Raporları";
    public const string GrupRestoran = "Restoran Raporları";
    public const string GrupIK = "İK Raporları";
    public const string GrupIKBordro = "Bordro Tanımları";
    public const string GrupIKBordroRapor = "Bordro Raporları";
    public const string GrupIKTanim = "İK Tanımları";

    /// <summary>
    /// List order is the tile order within each group. Envanter, Dönem Sonu Maliyet and Satış
    /// Kârlılığı appear in both GrupGenel and GrupStok with identical name and key, so a pin on one
    /// shows on both. Entries with YetkiModul are hidden when RaporOge.Yetkili is false.
    /// </summary>
    public static IReadOnlyList<RaporOge> Tumu { get; } = new List<RaporOge>
    {
        // Raporlar
        new RaporOge(GrupGenel, "📈", "Stok Satış Raporu", "Grup/stok: satış, maliyet, kâr", Color.FromArgb(2, 132, 199), "rapor-stoksatis", () => new StokSatisRaporForm()),
        new RaporOge(GrupGenel, "⚖", "Hesap Bakiye Raporu", "Mizan: devir, dönem, kalan bakiye", Color.FromArgb(13, 148, 136), "rapor-hesapbakiye", () => new HesapBakiyeRaporForm()),
        new RaporOge(GrupGenel, "⏳", "Yaşlandırma Raporu", "Alıcı/Satıcı — vade bazlı açık kalemler", Color.FromArgb(161, 98, 7), "rapor-yaslandirma", () => new CariYaslandirmaRaporForm()),
        new RaporOge(GrupGenel, "🧾", "Fatura Liste Raporu", "Tarih/Tür/Depo/Şube filtreli fatura dökümü", Color.FromArgb(147, 51, 234), "rapor-faturaliste", () => new FaturaListeRaporForm()),
        new RaporOge(GrupGenel, "📋", "Fatura Kalem Raporu", "Aynı filtrelerle satır (kalem) düzeyinde döküm", Color.FromArgb(219, 39, 119), "rapor-faturakalem", () => new FaturaKalemRaporForm()),
        new RaporOge(GrupGenel, "📑", "Genel Hesap Ekstresi", "Hesap Tipi/Şube/Kod aralığı — toplu cari ekstresi", Color.FromArgb(5, 150, 105), "rapor-genelekstre", () => new GenelHesapEkstresiForm()),
        new RaporOge(GrupGenel, "💵", "Tahsilat / Ödeme Raporu", "Kasa ve bankalara giren / çıkan paralar, karşı hesap", Color.FromArgb(21, 128, 61), "rapor-tahsilatodeme", () => new TahsilatOdemeRaporForm(), YetkiModul: "Muhasebe"),
        new RaporOge(GrupGenel, "🏦", "Çek Senet Raporu", "Vade/Tür/Durum filtreli — gruplu Yazdır/PDF seçenekli", Color.FromArgb(180, 83, 9), "rapor-ceksenet", () => new CekSenetRaporForm()),
        new RaporOge(GrupGenel, "👥", "Cari Liste Raporu", "Tüm cari listesi — Excel/PDF çıktısı", Color.FromArgb(220, 38, 38), "rapor-cariliste", () => new CariListeRaporForm()),
        new RaporOge(GrupGenel, "📦", "Stok Liste Raporu", "Tüm stok listesi — Excel/PDF çıktısı", Color.FromArgb(59, 130, 246), "rapor-stokliste", () => new StokListeRaporForm()),
        new RaporOge(GrupGenel, "📦", "Envanter Raporu", "Tarih itibarıyla kalan stok × maliyet (FIFO / ortalama)", Color.FromArgb(14, 116, 144), "envanter", () => new EnvanterRaporForm()),
        new RaporOge(GrupGenel, "📒", "Dönem Sonu Maliyet", "Dönem başı + giriş − çıkış = dönem sonu, satılan malın maliyeti", Color.FromArgb(15, 118, 110), "donemmaliyet", () => new DonemMaliyetRaporForm()),
        new RaporOge(GrupGenel, "💹", "Satış Kârlılığı", "POS, fatura ve restoran satışları — maliyet, brüt kâr, kâr %", Color.FromArgb(22, 163, 74), "satiskarlilik", () => new SatisKarlilikRaporForm()),

        // Muhasebe
        new RaporOge(GrupMuhasebe, "🤝", "Mutabakat", "Cari mutabakat mektubu, e-posta gönderimi ve cevap takibi", Color.FromArgb(79, 70, 229), "mutabakat", () => new MutabakatListForm(), YetkiModul: "Muhasebe"),
        new RaporOge(GrupMuhasebe, "🚚", "Araç Yükleme Listesi", "Gönderilmemiş satış faturası / açık sipariş malzeme toplamı", Color.FromArgb(234, 88, 12), "rapor-aracyukleme", () => new AracYuklemeRaporForm(), YetkiModul: "Muhasebe"),

        // Stok
        new RaporOge(GrupStok, "📦", "Envanter Raporu", "Tarih itibarıyla kalan stok × maliyet (FIFO / ortalama)", Color.FromArgb(14, 116, 144), "envanter", () => new EnvanterRaporForm()),
        new RaporOge(GrupStok, "📒", "Dönem Sonu Maliyet", "Dönem başı + giriş − çıkış = dönem sonu, satılan malın maliyeti", Color.FromArgb(15, 118, 110), "donemmaliyet", () => new DonemMaliyetRaporForm()),
        new RaporOge(GrupStok, "💹", "Satış Kârlılığı", "POS, fatura ve restoran satışları — maliyet, brüt kâr, kâr %", Color.FromArgb(22, 163, 74), "satiskarlilik", () => new SatisKarlilikRaporForm()),

        // Teknik Servis
        new RaporOge(GrupTeknikServis, "🎨", "Arıza Durumlarına Göre", "Durum bazında adet, açık/tamamlanan, tutar, ortalama süre", Color.FromArgb(234, 88, 12), "servisrapor-durum", () => new ServisDurumRaporForm()),
        new RaporOge(GrupTeknikServis, "👥", "Carilere Göre", "Müşteri bazında servis adedi, tutar, faturalanan/kesilmemiş", Color.FromArgb(13, 148, 136), "servisrapor-cari", () => new ServisCariRaporForm()),
        new RaporOge(GrupTeknikServis, "👷", "Görevli Performansı", "Teknisyen: iş yükü, tamamlanan, geciken, süre, prim", Color.FromArgb(22, 163, 74), "servisrapor-gorevli", () => new ServisGorevliRaporForm()),
        new RaporOge(GrupTeknikServis, "🏷", "Marka / Model", "Cihaz markası ve modeline göre servis yoğunluğu", Color.FromArgb(124, 58, 237), "servisrapor-marka", () => new ServisMarkaRaporForm()),
        new RaporOge(GrupTeknikServis, "🔩", "Parça Kullanımı", "Formlarda kullanılan parça / işçilik: miktar, tutar", Color.FromArgb(37, 99, 235), "servisrapor-parca", () => new ServisParcaRaporForm()),
        new RaporOge(GrupTeknikServis, "⏳", "Açık / Geciken Servisler", "Serviste bekleyen cihazlar, bekleme ve gecikme günü", UiTema.Tehlike, "servisrapor-acik", () => new ServisAcikRaporForm()),

        // Restoran
        new RaporOge(GrupRestoran, "📊", "Grup/Ürün Satış", "Grup+ürün: satış/açık hesap/ikram/zayi/kâr", Color.FromArgb(8, 145, 178), "restoranrapor-urun", () => new RestoranUrunSatisRaporForm(), true),
        new RaporOge(GrupRestoran, "🗂", "Grup Satış Raporu", "Ürün kırılımı olmadan yalnız grup toplamları", Color.FromArgb(13, 148, 136), "restoranrapor-grup", () => new RestoranGrupSatisRaporForm(), true),
        new RaporOge(GrupRestoran, "💳", "Açık Hesap Raporu", "Carilerin tarihe göre harcama/tahsilatı", Color.FromArgb(202, 138, 4), "restoranrapor-acikhesap", () => new RestoranAcikHesapRaporForm(), true),
        new RaporOge(GrupRestoran, "👥", "Toplu Açık Hesap (Ürün Detay)", "Ödenmez/Personel/Satış — kim ne almış", Color.FromArgb(219, 39, 119), "restoranrapor-acikhesapurun", () => new RestoranAcikHesapUrunRaporForm(), true),
        new RaporOge(GrupRestoran, "🏭", "Üretim Maliyet Raporu", "Üretim malzeme maliyeti + dönem satış/kâr", Color.FromArgb(101, 163, 13), "restoranrapor-uretim", () => new RestoranUretimMaliyetRaporForm(), true),
        new RaporOge(GrupRestoran, "📖", "Reçete Maliyet Raporu", "Tüm ürünler: satış fiyatı vs. reçete maliyeti", Color.FromArgb(139, 92, 246), "restoranrapor-recete", () => new RestoranReceteMaliyetRaporForm(), true),

        // İnsan Kaynakları — Raporlar
        new RaporOge(GrupIK, "📇", "Personel Künye Listesi", "Kimlik, iş, iletişim, banka — seçilebilir kolonlar", Color.FromArgb(37, 99, 235), "ikrapor-kunye", () => new IkKunyeRaporForm()),
        new RaporOge(GrupIK, "🔁", "İşe Giriş / İşten Çıkış", "Tarih aralığında giren ve çıkan personel, çıkış kodları", Color.FromArgb(22, 163, 74), "ikrapor-giriscikis", () => new IkGirisCikisRaporForm()),
        new RaporOge(GrupIK, "⏳", "Kıdem ve Yıllık İzin Hakkı", "Kıdem yıl/ay/gün, yaş, yasal yıllık izin günü, yıldönümü", Color.FromArgb(14, 116, 144), "ikrapor-kidem", () => new IkKidemRaporForm()),
        new RaporOge(GrupIK, "📊", "Personel Dağılımı", "Şube, departman, pozisyon, cinsiyet, yaş, kıdem, eğitim kırılımı", Color.FromArgb(124, 58, 237), "ikrapor-dagilim", () => new IkDagilimRaporForm()),
        new RaporOge(GrupIK, "📉", "Personel Devir Hızı", "Aylık ay başı / giren / çıkan / ay sonu ve devir hızı %", Color.FromArgb(220, 38, 38), "ikrapor-devir", () => new IkDevirHiziRaporForm()),
        new RaporOge(GrupIK, "🎂", "Doğum Günü Listesi", "Yaklaşan doğum günleri — 7 / 30 gün, ay, yıl", Color.FromArgb(219, 39, 119), "ikrapor-dogumgunu", () => new IkDogumGunuRaporForm()),
        new RaporOge(GrupIK, "📑", "Belge Geçerlilik Takibi", "Süresi geçmiş / dolmak üzere olan özlük belgeleri", Color.FromArgb(217, 119, 6), "ikrapor-belge", () => new IkBelgeGecerlilikRaporForm()),
        new RaporOge(GrupIK, "💼", "Zimmet Listesi", "Teslimdeki / iade edilen zimmetler (ayrılan personel uyarısı)", Color.FromArgb(71, 85, 105), "ikzimmet", () => new IkZimmetListForm()),
        new RaporOge(GrupIK, "♿", "Engelli Çalıştırma Kontenjanı", "İşyeri bazında %3 zorunluluk kontrolü", Color.FromArgb(5, 150, 105), "ikrapor-engelli", () => new IkEngelliKontenjanRaporForm()),

        // İnsan Kaynakları — Bordro Tanımları
        new RaporOge(GrupIKBordro, "⚖", "Bordro Parametreleri", "Asgari ücret, SGK tavan / oranlar, damga, GV dilimleri, istisnalar", Color.FromArgb(79, 70, 229), "ikbordroparam", () => new IkBordroParametreListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "📜", "SGK Kanun Maddeleri", "Teşvik / prim indirim kanunları (5510, 6111, 17103…)", Color.FromArgb(180, 83, 9), "iksgkkanun", () => new IkSgkKanunListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "🏷", "SGK Meslek Kodları", "Merkezden gelen meslek kodu katalogu", Color.FromArgb(14, 116, 144), "ikmeslekkodu", () => new IkMeslekKoduListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "⏱", "Mesai Tanımları", "Fazla mesai, hafta tatili, resmî tatil, gece — katsayı ve vergi", Color.FromArgb(37, 99, 235), "ikmesaitanim", () => new IkMesaiTanimListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "➕", "Ek Ödeme / Kesinti", "Prim, yemek, yol, BES, sendika, icra, avans kalemleri", Color.FromArgb(22, 163, 74), "ikekodeme", () => new IkEkOdemeListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "🏗", "Hakediş Gün Kodları", "Hakediş takibinde gün kodları (X, Y, O, R, ÜS, Üİ) — gün ve yevmiye çarpanı", Color.FromArgb(180, 83, 9), "ikhakediskod", () => new IkHakedisKodListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "⏰", "Vardiya Tanımları", "Vardiya kodu, saatleri, mola, gece vardiyası, planlama rengi", Color.FromArgb(124, 58, 237), "ikvardiya", () => new IkVardiyaListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "🏖", "İzin Türleri", "Yıllık, mazeret, doğum, rapor, ücretsiz… — ücretli / eksik gün kodu", Color.FromArgb(13, 148, 136), "ikizinturu", () => new IkIzinTuruListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordro, "📅", "Resmî Tatiller", "Resmî tatil ve arife günleri (puantaj UBGT)", Color.FromArgb(220, 38, 38), "ikresmitatil", () => new IkResmiTatilListForm(), YetkiModul: "İnsan Kaynakları"),

        // İnsan Kaynakları — Bordro Raporları
        new RaporOge(GrupIKBordroRapor, "🧾", "Hesap Pusulası Raporu", "Toplu ücret pusulası — tek, işveren + çalışan nüshası, puantajlı", Color.FromArgb(5, 150, 105), "ikrapor-pusula", () => new IkPusulaRaporForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordroRapor, "📋", "Toplu Bordro Raporu", "Personel × tüm bordro kolonları; departman gruplu yatay döküm, Excel / PDF", Color.FromArgb(37, 99, 235), "ikrapor-toplubordro", () => new IkTopluBordroRaporForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKBordroRapor, "📊", "Aylık İcmal Raporu", "Personel analizi, mesai / ek kazanç, kesinti matrisi, bordro tipi ve kanun analizi", Color.FromArgb(124, 58, 237), "ikrapor-icmal", () => new IkAylikIcmalRaporForm(), YetkiModul: "İnsan Kaynakları"),

        // İnsan Kaynakları — Tanımlar
        new RaporOge(GrupIKTanim, "🏢", "SGK İşyerleri", "SGK sicil no, tehlike sınıfı, şube", Color.FromArgb(180, 83, 9), "ikisyeri", () => new IkIsyeriListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKTanim, "🗂\uFE0F", "Departmanlar", "Departman ağacı, yönetici, gider hesabı", Color.FromArgb(5, 122, 85), "ikdepartman", () => new IkDepartmanListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKTanim, "🎖\uFE0F", "Pozisyonlar", "Kadro / görev, SGK meslek kodu, norm kadro", Color.FromArgb(202, 138, 4), "ikpozisyon", () => new IkPozisyonListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKTanim, "🏅", "Ünvanlar", "Uzman, kıdemli, müdür yardımcısı…", Color.FromArgb(161, 98, 7), "ikunvan", () => new IkUnvanListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKTanim, "🚧", "Şantiye / Projeler", "Hakediş takibinde kullanılan şantiye / proje tanımları", Color.FromArgb(234, 88, 12), "ikproje", () => new IkProjeListForm(), YetkiModul: "İnsan Kaynakları"),
        new RaporOge(GrupIKTanim, "📚", "İK Kod Listeleri", "SGK kod listeleri, eğitim, belge türü, yakınlık, zimmet türü, banka", Color.FromArgb(100, 116, 139), "iktanim", () => new IkKodListForm(), YetkiModul: "İnsan Kaynakları"),
    };

    /// <summary>
    /// Lazy filter over Tumu that keeps list order and is re-run each time it is enumerated; a
    /// group with no entries gives an empty sequence.
    /// </summary>
    public static IEnumerable<RaporOge> Grup(string grup)
        => Tumu.Where(r => r.Grup == grup);

    /// <summary>Verilen grubun karolarını bir kapsayıcıya ekler; karoya tıklanınca ac çalışır.</summary>
    public static void KarolariEkle(Control kap, string grup, Action<RaporOge> ac)
    {
        // Collects only this call's tiles so the favorite-change handler below touches this
        // container's tiles and no others.
        var karolar = new List<MenuTile>();
        foreach (RaporOge r in Grup(grup))
        {
            // Unauthorized entries are neither added nor tracked, so they also receive no star
            // updates.
            if (!r.Yetkili) continue;
            // The star is always shown, and its starting state is read from the favorites store by
            // title; the first such read in the process triggers Favoriler.Yukle.
            var kart = new MenuTile(r.Ikon, r.Ad, r.Alt, r.Renk) { YildizGoster = true, Favori = Favoriler.Var(r.Ad) };
            // The foreach variable is a fresh variable per iteration, so each lambda keeps its own
            // entry; the click passes the whole entry to ac, which decides how the form is opened.
            kart.Click += (_, _) => ac(r);
            // The star click only toggles the stored value; the tile's own star is updated through
            // the Degisti event below, the same path that updates copies of this entry in other
            // groups or containers.
            kart.FavoriTikla += (_, _) => Favoriler.Degistir(r.Ad);
            kap.Controls.Add(kart);
            karolar.Add(kart);
        }
        // Matches tiles by Baslik against the changed name. Example: with Envanter Raporu shown in
        // both the Raporlar and Stok containers, pinning it in one raises Degisti once, and each
        // container's handler sets its own Envanter tile's Favori to true.
        Action<string, bool> guncelle = (ad, fav) =>
        {
            foreach (MenuTile k in karolar)
                if (k.Baslik == ad) k.Favori = fav;
        };
        // One handler is added per call, so calling this twice on the same container adds the
        // tiles twice and subscribes twice.
        Favoriler.Degisti += guncelle;
        // Degisti is static, so without removing the handler when the container is disposed, the
        // handler and its captured tiles would stay referenced for the rest of the process and
        // keep being updated after the container is gone.
        kap.Disposed += (_, _) => Favoriler.Degisti -= guncelle;
    }
}

/// <summary>Rapor favorileri — uygulamayı yeniden başlatınca da kalacak şekilde.</summary>
public static class Favoriler
{
    /// <summary>
    /// The whole favorite list is stored under this one setting key as a single pipe-joined string.
    /// </summary>
    private const string Anahtar = "AnaMenuFavoriler";
    /// <summary>
    /// Null until the first read; after that it is a process-wide cache and is not reloaded if the
    /// setting changes elsewhere.
    /// </summary>
    private static HashSet<string>? _liste;
    /// <summary>Eski "Raporlar" karosunun yerini alan karo adları.</summary>
    private static readonly string[] EskiRaporlarYeniAdlar =
        ["Satış Raporları", "Muhasebe Raporları", "Stok Raporları", "Restoran Raporları", "Teknik Servis Raporları"];

    /// <summary>
    /// Every read and write goes through this property, so whichever of Var or Degistir runs first
    /// in the process performs the load.
    /// </summary>
    private static HashSet<string> Liste => _liste ??= Yukle();

    private static HashSet<string> Yukle()
    {
        // A missing setting is treated as empty; RemoveEmptyEntries drops blanks from leading,
        // trailing or doubled separators, and the HashSet collapses duplicates. Example: "A||B|A"
        // loads as {A, B}.
        HashSet<string> set = (Ayarlar.Al(Anahtar) ?? "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet();
        // Eski "Raporlar" karosu 5 sekmeye bölündü — sabitlediği raporu yeni karoya aktar
        if (set.Remove(RaporKatalogu.GrupGenel))
        {
            // A stored GrupGenel entry is swapped for the five tile names in
            // EskiRaporlarYeniAdlar; names already present are not duplicated. Example:
            // "Raporlar|Cari Liste Raporu" becomes Cari Liste Raporu plus the five names.
            foreach (string yeni in EskiRaporlarYeniAdlar) set.Add(yeni);
            // The migrated list is written back at once, so the next load finds no GrupGenel entry
            // and skips this block; the join order of a HashSet is unspecified, which is harmless
            // because it is read back into a set.
            Ayarlar.Yaz(Anahtar, string.Join("|", set));
        }
        // The returned set becomes the cache that Liste hands out, so later toggles mutate this
        // same instance.
        return set;
    }

    /// <summary>Favori durumu değişince: (rapor adı, yeni değer) — takipçilere haber.</summary>
    public static event Action<string, bool>? Degisti;

    /// <summary>Verilen adın favoride olup olmadığı.</summary>
    public static bool Var(string ad) => Liste.Contains(ad);

    /// <summary>Favoriyi açıp kapatır ve kaydeder — yeni değer.</summary>
    public static bool Degistir(string ad)
    {
        // The new state is the opposite of the current one. Example: with {A}, Degistir("A") gives
        // false and removes A, while Degistir("B") gives true and adds B.
        bool yeni = !Liste.Contains(ad);
        if (yeni) Liste.Add(ad);
        else Liste.Remove(ad);
        // The full set is saved after every toggle, so a pin survives a restart without any
        // separate save step.
        Ayarlar.Yaz(Anahtar, string.Join("|", Liste));
        // Raised only after the set has been changed and saved, so handlers that call Var see the
        // new state; with no subscribers the null-conditional call does nothing.
        Degisti?.Invoke(ad, yeni);
        return yeni;
    }
}
