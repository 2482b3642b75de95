/*
 * Retail sales data layer on SQL Server. It reads exchange rates; finds stock by barcode, text,
 * group or page; maps stock to fiscal-register sections and order-printer flags; writes, rewrites
 * and voids sale receipts; parks and reclaims held receipts; and reads receipts back for display.
 * Every query is scoped to the session user's firm through K, and many also to the user's branch
 * or user id. Receipt writes go through FisYaz, which puts the header and lines in one
 * transaction. The open-account voucher, payment rows and fiscal number are written afterwards by
 * separate calls. Held receipts are ordinary TUKETIMFIS rows whose ACIKLAMA is Bekleme, and they
 * are closed by setting SIL=1.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Perakende satış veri katmanı: satış fişi (TUKETIMFIS / TUKETIMFISISL / SATISODEME), bekletilen
/// fişler (ACIKLAMA='BEKLEME'), son fişler, iptal, stok arama (STOK / BARKOD), döviz kurları
/// (DOVIZISL), ÖKC kısım ve sipariş yazıcısı haritaları.
/// </summary>
public static class SatisServis
{
    /// <summary>Bekletilen fişleri işaretleyen açıklama; gün sonu ve raporlar bu değeri dışarıda bırakır.</summary>
    private const string Bekleme = "BEKLEME";

    /// <summary>
    /// Reads Oturum.Kullanici on every access, so each query uses whichever user the session holds
    /// at the moment of the call rather than a value captured earlier.
    /// </summary>
    private static Kullanici K => Oturum.Kullanici;

    // ==================== Döviz kurları ====================

    /// <summary>Her dövizin bugüne kadarki son alış kuru (ISO kodu ve kayıtlı kod ile).</summary>
    public static Dictionary<string, decimal> KurGetir() => SonKurlar(satis: false);

    /// <summary>Her dövizin bugüne kadarki son satış kuru (satış yoksa alış).</summary>
    public static Dictionary<string, decimal> KurSatis() => SonKurlar(satis: true);

    /// <summary>
    /// Builds a code-to-rate map from the rate history by keeping, for each code, the first row met
    /// in newest-first order.
    /// </summary>
    private static Dictionary<string, decimal> SonKurlar(bool satis)
    {
        // Keys compare ignoring case, so a stored "usd" and a lookup of "USD" reach the same
        // entry.
        var sonuc = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // The upper bound is tomorrow's midnight, so rows dated any time today are included and
        // future-dated rows are not; DOVIZISLID breaks ties between rows with the same TARIH.
        DataTable dt = SpHelper.SorguTablo(@"SELECT LTRIM(RTRIM(KODU)) AS KODU, ISNULL(DOVIZALIS,0) AS DOVIZALIS,
                     ISNULL(DOVIZSATIS,0) AS DOVIZSATIS
              FROM DOVIZISL WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TARIH<@T
              ORDER BY TARIH DESC, DOVIZISLID DESC",
            ("@F", K.FirmaId), ("@T", DateTime.Today.AddDays(1)));
        foreach (DataRow r in dt.Rows)
        {
            string kod = r.Str("KODU");
            // Rows with a blank code are skipped so no entry is keyed by an empty string.
            if (kod.Length == 0) continue;
            // The selling rate is used only when asked for and positive; otherwise the buying rate
            // is used. Example: DOVIZSATIS 0 and DOVIZALIS 32.5 give 32.5 even for KurSatis.
            decimal kur = satis && r.Ondalik("DOVIZSATIS") > 0 ? r.Ondalik("DOVIZSATIS") : r.Ondalik("DOVIZALIS");
            // Rows come newest first, so the first rate seen for a code is its latest.
            if (!sonuc.ContainsKey(kod)) sonuc[kod] = kur;
            // Each rate is also filed under the ISO code DovizIso returns, when that is non-empty;
            // a key already present, whether from a stored code or an earlier ISO mapping, is not
            // overwritten.
            string iso = DovizIso.Iso(kod);
            if (iso.Length > 0 && !sonuc.ContainsKey(iso)) sonuc[iso] = kur;
        }
        return sonuc;
    }

    /// <summary>Verilen günün kayıtlı kurları.</summary>
    public static List<(string Kodu, decimal Alis, decimal Satis)> KurDetay(DateTime tarih)
    {
        // The day is the half-open range [tarih.Date, tarih.Date + 1 day), so the time part of
        // tarih has no effect.
        var sonuc = new List<(string, decimal, decimal)>();
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT LTRIM(RTRIM(KODU)) AS KODU, ISNULL(DOVIZALIS,0) AS DOVIZALIS,
                     ISNULL(DOVIZSATIS,0) AS DOVIZSATIS
              FROM DOVIZISL WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TARIH>=@T1 AND TARIH<@T2
              ORDER BY KODU",
            ("@F", K.FirmaId), ("@T1", tarih.Date), ("@T2", tarih.Date.AddDays(1))).Rows)
            sonuc.Add((r.Str("KODU"), r.Ondalik("DOVIZALIS"), r.Ondalik("DOVIZSATIS")));
        return sonuc;
    }

    /// <summary>Günün kurlarını yazar; aynı gün aynı döviz varsa günceller.</summary>
    public static void KurKaydet(DateTime tarih, Dictionary<string, (decimal Alis, decimal Satis)> kurlar)
    {
        // Each code is handled independently by its own statements, so a failure partway leaves
        // earlier codes already written.
        foreach (var (kod, (alis, satis)) in kurlar)
        {
            // Blank codes and non-positive buying rates are skipped; a zero selling rate is still
            // stored.
            if (string.IsNullOrWhiteSpace(kod) || alis <= 0) continue;
            // Update-first: every non-deleted row for this code on that day is overwritten, and n
            // reports how many rows matched.
            int n = SpHelper.SorguCalistir(@"UPDATE DOVIZISL SET DOVIZALIS=@A, DOVIZSATIS=@S
                  WHERE FIRMAID=@F AND KODU=@K AND TARIH>=@T1 AND TARIH<@T2 AND ISNULL(SIL,0)=0",
                ("@A", alis), ("@S", satis), ("@F", K.FirmaId), ("@K", kod.Trim()),
                ("@T1", tarih.Date), ("@T2", tarih.Date.AddDays(1)));
            // An insert happens only when no row for that code and day existed; the new row is
            // stamped with the date part only.
            if (n > 0) continue;
            SpHelper.SorguCalistir(@"INSERT INTO DOVIZISL (FIRMAID, KODU, TARIH, DOVIZALIS, DOVIZSATIS, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @K, @T, @A, @S, 0, GETDATE(), @U)",
                ("@F", K.FirmaId), ("@K", kod.Trim()), ("@T", tarih.Date), ("@A", alis), ("@S", satis), ("@U", K.NovaUserId));
        }
    }

    // ==================== Stok arama ====================

    private const string StokKolonlari = @"s.STOKID, ISNULL(s.ADI,'') AS ADI, ISNULL(s.BARKOD,'') AS BARKOD,
                 ISNULL(s.BIRIM,'AD') AS BIRIM, ISNULL(s.SFIYAT1,0) AS SFIYAT1, ISNULL(s.SFIYAT2,0) AS SFIYAT2,
                 ISNULL(s.SFIYAT3,0) AS SFIYAT3, LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL'))) AS SDOVIZ1,
                 LTRIM(RTRIM(ISNULL(s.SDOVIZ2,'TL'))) AS SDOVIZ2, LTRIM(RTRIM(ISNULL(s.SDOVIZ3,'TL'))) AS SDOVIZ3,
                 ISNULL(s.SATISKDV,0) AS SATISKDV, ISNULL(s.ETERAZI,0) AS ETERAZI";

    /// <summary>
    /// Maps one STOK row to StokBilgi. RenkId and BedenId are null unless their column exists and
    /// is positive, and Katsayi falls back to 1 when its column is absent or not positive, so plain
    /// STOK queries and the variant query share this mapper.
    /// </summary>
    private static StokBilgi StokOku(DataRow r) => new()
    {
        StokId = r.Tam("STOKID"), Adi = r.Str("ADI"), Barkod = r.Str("BARKOD"), Birim = r.Str("BIRIM", "AD"),
        SFiyat1 = r.Ondalik("SFIYAT1"), SFiyat2 = r.Ondalik("SFIYAT2"), SFiyat3 = r.Ondalik("SFIYAT3"),
        SDoviz1 = r.Str("SDOVIZ1", "TL"), SDoviz2 = r.Str("SDOVIZ2", "TL"), SDoviz3 = r.Str("SDOVIZ3", "TL"),
        SatisKdv = r.Ondalik("SATISKDV"), ETerazi = r.Bool("ETERAZI"),
        RenkId = r.Table.Columns.Contains("RENKID") && r.Tam("RENKID") > 0 ? r.Tam("RENKID") : null,
        BedenId = r.Table.Columns.Contains("BEDENID") && r.Tam("BEDENID") > 0 ? r.Tam("BEDENID") : null,
        RenkAd = r.Str("RENKAD").Trim(), BedenAd = r.Str("BEDENAD").Trim(),
        Katsayi = r.Table.Columns.Contains("KATSAYI") && r.Ondalik("KATSAYI") > 0 ? r.Ondalik("KATSAYI") : 1m,
        BarkodFiyat = r.Ondalik("BARKODFIYAT"),
    };

    /// <summary>
    /// Barkodla tek stok: önce STOK.BARKOD, yoksa BARKOD tablosu (varyant: renk/beden, katsayı,
    /// barkod fiyatı). Silinmiş stok ve barkod eşleşmez.
    /// </summary>
    public static StokBilgi? BarkodAra(string barkod)
    {
        // A null barcode is treated as empty, and surrounding spaces are removed before matching.
        string b = (barkod ?? "").Trim();
        if (b.Length == 0) return null;
        // The first lookup matches the stock card's own barcode exactly, against non-deleted stock
        // of this firm.
        DataTable dt = SpHelper.SorguTablo("SELECT TOP 1 " + StokKolonlari + @"
              FROM STOK s WITH (NOLOCK)
              WHERE s.FIRMAID=@F AND ISNULL(s.SIL,0)=0 AND s.BARKOD=@B",
            ("@F", K.FirmaId), ("@B", b));
        if (dt.Rows.Count > 0) return StokOku(dt.Rows[0]);
        // The fallback searches the BARKOD table, trimming the stored barcode before comparing. It
        // joins only non-deleted stock and adds colour and size names, the pack multiplier
        // (DMIKTAR, default 1) and a barcode-specific price.
        dt = SpHelper.SorguTablo("SELECT TOP 1 " + StokKolonlari + @",
                 ISNULL(bk.RENKID,0) AS RENKID, ISNULL(bk.BEDENID,0) AS BEDENID,
                 ISNULL(rn.RENKADI,'') AS RENKAD, ISNULL(bd.BEDEN,'') AS BEDENAD,
                 ISNULL(bk.DMIKTAR,1) AS KATSAYI, ISNULL(bk.FIYATI,0) AS BARKODFIYAT, bk.BARKOD AS VBARKOD
              FROM BARKOD bk WITH (NOLOCK)
              JOIN STOK s WITH (NOLOCK) ON s.STOKID=bk.STOKID AND s.FIRMAID=bk.FIRMAID AND ISNULL(s.SIL,0)=0
              LEFT JOIN RENKLER rn WITH (NOLOCK) ON rn.RENKLERID=bk.RENKID
              LEFT JOIN BEDENLER bd WITH (NOLOCK) ON bd.BEDENLERID=bk.BEDENID
              WHERE bk.FIRMAID=@F AND ISNULL(bk.SIL,0)=0 AND LTRIM(RTRIM(ISNULL(bk.BARKOD,'')))=@B",
            ("@F", K.FirmaId), ("@B", b));
        // Neither table matched, so the caller gets null instead of an empty object.
        if (dt.Rows.Count == 0) return null;
        DataRow r = dt.Rows[0];
        StokBilgi s = StokOku(r);
        // The scanned variant barcode is the one the line carries.
        return new StokBilgi
        {
            StokId = s.StokId, Adi = s.Adi, Barkod = b, Birim = s.Birim,
            SFiyat1 = s.SFiyat1, SFiyat2 = s.SFiyat2, SFiyat3 = s.SFiyat3,
            SDoviz1 = s.SDoviz1, SDoviz2 = s.SDoviz2, SDoviz3 = s.SDoviz3, SatisKdv = s.SatisKdv, ETerazi = s.ETerazi,
            RenkId = s.RenkId, BedenId = s.BedenId, RenkAd = s.RenkAd, BedenAd = s.BedenAd,
            Katsayi = s.Katsayi, BarkodFiyat = s.BarkodFiyat,
        };
    }

    /// <summary>Ad / barkod / kod içinde arama (en çok 200 kayıt).</summary>
    public static List<StokBilgi> StokAra(string terim) => StokAraGenis(terim, 200);

    /// <summary>Ad, ana barkod, kod ya da ek barkod içinde arama; en çok <paramref name="max"/> kayıt.</summary>
    public static List<StokBilgi> StokAraGenis(string terim, int max)
    {
        // A blank term returns an empty list without querying.
        if (string.IsNullOrWhiteSpace(terim)) return new();
        // The trimmed term is wrapped in % on both sides for a contains match. Besides name, main
        // barcode and code, the sub-select also finds stock that has a matching non-deleted extra
        // barcode.
        return StokListesi(@" AND (s.ADI LIKE @ARA OR s.BARKOD LIKE @ARA OR s.KODU LIKE @ARA
                 OR s.STOKID IN (SELECT bk.STOKID FROM BARKOD bk WITH (NOLOCK)
                                 WHERE bk.FIRMAID=@F AND ISNULL(bk.SIL,0)=0 AND bk.BARKOD LIKE @ARA))",
            "s.ADI", max, ("@ARA", "%" + terim.Trim() + "%"));
    }

    /// <summary>Stok grubunun ürünleri; arama verilirse ad/barkod içinde süzülür.</summary>
    public static List<StokBilgi> GrupStoklari(int grupId, string ara, int max)
    {
        // The parameter list grows with the condition, so @ARA is only sent when the filter text
        // that uses it is appended.
        var p = new List<(string, object?)> { ("@G", grupId) };
        string kosul = " AND s.GRUPID=@G";
        if (!string.IsNullOrWhiteSpace(ara))
        {
            // Here only name and main barcode are searched; stock code and extra barcodes are not.
            kosul += " AND (s.ADI LIKE @ARA OR s.BARKOD LIKE @ARA)";
            p.Add(("@ARA", "%" + ara.Trim() + "%"));
        }
        return StokListesi(kosul, "s.ADI", max, p.ToArray());
    }

    /// <summary>Firmanın tüm aktif stokları (çevrimdışı önbellek için).</summary>
    public static List<StokBilgi> StokTumunuGetir() => StokListesi("", "s.STOKID", int.MaxValue);

    /// <summary>STOKID sırasıyla sayfa: <paramref name="sonId"/>'den büyük ilk <paramref name="boyut"/> stok.</summary>
    public static List<StokBilgi> StokSayfaGetir(int sonId, int boyut) =>
        StokListesi(" AND s.STOKID>@SON", "s.STOKID", boyut, ("@SON", sonId));

    /// <summary>
    /// kosul and sira are pasted into the SQL text, so callers pass fixed SQL fragments and supply
    /// their values through ek.
    /// </summary>
    private static List<StokBilgi> StokListesi(string kosul, string sira, int max, params (string, object?)[] ek)
    {
        // max is raised to at least 1, so 0 or a negative value returns one row rather than none;
        // StokTumunuGetir passes int.MaxValue to get effectively every row.
        var p = new List<(string, object?)> { ("@F", K.FirmaId), ("@MAX", Math.Max(1, max)) };
        // Extra parameters are appended after @F and @MAX, so a caller-supplied name must not
        // reuse those two.
        p.AddRange(ek);
        var sonuc = new List<StokBilgi>();
        foreach (DataRow r in SpHelper.SorguTablo("SELECT TOP (@MAX) " + StokKolonlari + @"
              FROM STOK s WITH (NOLOCK)
              WHERE s.FIRMAID=@F AND ISNULL(s.SIL,0)=0" + kosul + @"
              ORDER BY " + sira, p.ToArray()).Rows)
            sonuc.Add(StokOku(r));
        return sonuc;
    }

    // ==================== ÖKC / sipariş yazıcısı haritaları ====================

    /// <summary>
    /// Stok → ÖKC kısmı (GELIRGRUP.OKCKDVID ve adı). Kısım kodu stok kartının GGRUP'u, boşsa stok
    /// grubunun POSGRUBU'dur. Çözülemeyen stok (0, neden) ile döner.
    /// </summary>
    public static Dictionary<int, (int kisim, string ad)> OkcKisimHaritasi(IEnumerable<int> stokIdler)
    {
        // Non-positive ids are dropped and duplicates removed before building one parameter per id
        // (@S0, @S1, …) for the IN list.
        var idler = stokIdler.Where(i => i > 0).Distinct().ToList();
        var sonuc = new Dictionary<int, (int kisim, string ad)>();
        // An empty input returns an empty map without touching the database.
        if (idler.Count == 0) return sonuc;
        var p = new List<(string, object?)> { ("@F", K.FirmaId) };
        for (int i = 0; i < idler.Count; i++) p.Add(($"@S{i}", idler[i]));
        // The section code is the trimmed stock GGRUP, or the group's POSGRUBU when GGRUP is
        // blank. That code is joined to a non-deleted GELIRGRUP row of the same firm. Stock rows
        // are not filtered on SIL here.
        DataTable dt = SpHelper.SorguTablo($@"SELECT s.STOKID,
                     COALESCE(NULLIF(LTRIM(RTRIM(ISNULL(s.GGRUP,''))),''), LTRIM(RTRIM(ISNULL(g.POSGRUBU,''))), '') AS KISIMKODU,
                     ISNULL(gg.OKCKDVID,0) AS OKCKDVID, ISNULL(gg.ADI,'') AS KISIMADI
              FROM STOK s WITH (NOLOCK)
              LEFT JOIN SGRUP g WITH (NOLOCK) ON g.SGRUPID=s.GRUPID AND g.FIRMAID=s.FIRMAID
              LEFT JOIN GELIRGRUP gg WITH (NOLOCK) ON gg.FIRMAID=s.FIRMAID AND ISNULL(gg.SIL,0)=0
                   AND LTRIM(RTRIM(gg.KODU))=COALESCE(NULLIF(LTRIM(RTRIM(ISNULL(s.GGRUP,''))),''), LTRIM(RTRIM(ISNULL(g.POSGRUBU,''))))
              WHERE s.FIRMAID=@F AND s.STOKID IN ({string.Join(",", idler.Select((_, i) => $"@S{i}"))})",
            p.ToArray());
        // The join can yield more than one row per stock when several GELIRGRUP rows share the
        // code; only the first is kept.
        foreach (DataRow r in dt.Rows)
        {
            int id = r.Tam("STOKID");
            if (sonuc.ContainsKey(id)) continue;
            string kod = r.Str("KISIMKODU").Trim();
            int kisim = r.Tam("OKCKDVID");
            // Example: GGRUP blank and POSGRUBU "03" matching a GELIRGRUP with OKCKDVID 2 gives
            // (2, that row's name). The same code with OKCKDVID 0 gives (0, a message naming
            // "03"). No code at all gives (0, "ÖKC kısmı tanımlı değil").
            sonuc[id] = kod.Length == 0 ? (0, "ÖKC kısmı tanımlı değil")
                : kisim < 1 ? (0, $"“{kod}” kısmının ÖKC numarası yok")
                : (kisim, r.Str("KISIMADI").Trim());
        }
        // Ids the query did not return, such as stock of another firm or a missing card, still get
        // an entry with section 0. Every positive input id is therefore a key in the result.
        foreach (int id in idler)
            if (!sonuc.ContainsKey(id)) sonuc[id] = (0, "stok kartı bulunamadı");
        return sonuc;
    }

    /// <summary>Sipariş yazıcısına işaretli stoklar (STOK.POSYAZICIID1 = -1).</summary>
    public static HashSet<int> SiparisYazicisiHaritasi(IEnumerable<int> stokIdler)
    {
        // Same id filtering and parameter pattern as OkcKisimHaritasi; the result holds only ids
        // whose POSYAZICIID1 is -1, and other ids are simply absent.
        var idler = stokIdler.Where(i => i > 0).Distinct().ToList();
        var sonuc = new HashSet<int>();
        if (idler.Count == 0) return sonuc;
        var p = new List<(string, object?)> { ("@F", K.FirmaId) };
        for (int i = 0; i < idler.Count; i++) p.Add(($"@S{i}", idler[i]));
        foreach (DataRow r in SpHelper.SorguTablo($@"SELECT STOKID FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(POSYAZICIID1,0)=-1
                AND STOKID IN ({string.Join(",", idler.Select((_, i) => $"@S{i}"))})", p.ToArray()).Rows)
            sonuc.Add(r.Tam("STOKID"));
        return sonuc;
    }

    // ==================== Satış fişi ====================

    /// <summary>
    /// Satış fişini satırlarıyla tek işlemde yazar ve fiş no (DEPOFISID) döner. Açık kısım varsa
    /// açık hesap muhasebe fişi oluşturulur (parametre açıksa). <paramref name="ogrenciCariId"/>
    /// kantin satışında öğrenci kartıdır; borç velinin hesabına (<paramref name="cariId"/>) işlenir.
    /// </summary>
    public static int SatisKaydet(List<SepetSatir> sepet, decimal net, decimal brut, int islemTipi,
        decimal nakit, decimal karti, decimal acik, decimal indOran, decimal indTutar, int cariId,
        int fiyatKademe, int ogrenciCariId = 0)
    {
        // Both checks run before anything is written, so an invalid call leaves no receipt behind.
        if (sepet == null || sepet.Count == 0) throw new Exception("Sepet boş — kaydedilecek satır yok.");
        if (acik > 0 && cariId <= 0) throw new Exception("Açık hesap satışı için cari seçilmedi.");
        // fisId 0 makes FisYaz insert a new header. The empty description marks it as a completed
        // sale, not a held one. ogrenciCariId, when positive, goes to CARIID while cariId goes to
        // HESAPID.
        int fisId = FisYaz(0, sepet, net, brut, islemTipi, nakit, karti, acik, indOran, indTutar, cariId,
            fiyatKademe, ogrenciCariId, "");
        // The voucher is created after FisYaz has committed, outside its transaction, and only
        // when there is an open-account amount.
        if (acik > 0) AcikHesapMuhasebeServis.AcikSatisFisOlustur(fisId, acik, sepet);
        LogServis.Ekle("TUKETIMFIS", fisId, $"Satış Fişi \\ {fisId} \\ {net:N2} TL");
        return fisId;
    }

    /// <summary>
    /// Kayıtlı (iptal edilmemiş) fişi yerinde günceller: başlık yeniden yazılır, satırlar ve ödemeler
    /// silinip yeniden eklenir. Fiş bulunamazsa 0 döner ve nedeni <paramref name="hata"/>'ya yazılır.
    /// </summary>
    public static int SatisGuncelle(int fisId, List<SepetSatir> sepet, decimal net, decimal brut, int islemTipi,
        decimal nakit, decimal karti, decimal acik, decimal indOran, decimal indTutar, int cariId,
        int fiyatKademe, out string? hata)
    {
        // Every failure path returns 0 with hata set and writes nothing; success returns the same
        // fisId.
        hata = null;
        if (sepet == null || sepet.Count == 0) { hata = "Sepet boş."; return 0; }
        if (acik > 0 && cariId <= 0) { hata = "Açık hesap satışı için cari seçilmedi."; return 0; }
        // The header is read without a branch filter, so a receipt of this firm from any branch
        // can be rewritten here.
        DataTable dt = SpHelper.SorguTablo(@"SELECT ISNULL(SIL,0) AS SIL, ISNULL(ACIKLAMA,'') AS ACIKLAMA, ISNULL(MUHFISID,0) AS MUHFISID
              FROM TUKETIMFIS WITH (NOLOCK) WHERE DEPOFISID=@D AND FIRMAID=@F",
            ("@D", fisId), ("@F", K.FirmaId));
        if (dt.Rows.Count == 0) { hata = $"Fiş #{fisId} bulunamadı."; return 0; }
        if (dt.Rows[0].Tam("SIL") != 0) { hata = $"Fiş #{fisId} iptal edilmiş."; return 0; }
        // Held receipts are refused so they are only changed through the hold and claim methods.
        if (dt.Rows[0].Str("ACIKLAMA") == Bekleme) { hata = $"#{fisId} bekletilen bir fiş."; return 0; }
        // The log tracker is obtained before FisYaz rewrites the receipt, and DuzeltLogla is
        // called only after every step below has run.
        var log = LogServis.Izle("TUKETIMFIS", "DEPOFISID", fisId);
        // ogrenciCariId is passed as 0, so CARIID becomes cariId or null. A student card recorded
        // by the original sale is replaced.
        FisYaz(fisId, sepet, net, brut, islemTipi, nakit, karti, acik, indOran, indTutar, cariId, fiyatKademe, 0, "");
        // The old open-account voucher no longer matches the receipt; it is voided and rebuilt.
        int muhFis = dt.Rows[0].Tam("MUHFISID");
        // The previous voucher is marked SIL=-2 and the link cleared before a new one may be
        // built. A receipt changed from open account to cash therefore ends with no voucher.
        if (muhFis > 0)
        {
            SpHelper.SorguCalistir("UPDATE MUH_FIS SET SIL=-2, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FISID=@M AND FIRMAID=@F",
                ("@U", K.NovaUserId), ("@M", muhFis), ("@F", K.FirmaId));
            SpHelper.SorguCalistir("UPDATE TUKETIMFIS SET MUHFISID=NULL WHERE DEPOFISID=@D", ("@D", fisId));
        }
        if (acik > 0) AcikHesapMuhasebeServis.AcikSatisFisOlustur(fisId, acik, sepet);
        log.DuzeltLogla(null);
        return fisId;
    }

    /// <summary>Başlık + satırları tek işlemde yazar; <paramref name="fisId"/> 0 ise yeni fiş açar.</summary>
    private static int FisYaz(int fisId, IReadOnlyList<SepetSatir> sepet, decimal net, decimal brut, int islemTipi,
        decimal nakit, decimal karti, decimal acik, decimal indOran, decimal indTutar, int cariId,
        int fiyatKademe, int ogrenciCariId, string aciklama)
    {
        // The user is read once so the header and all lines use the same firm, branch, warehouse
        // and user ids.
        Kullanici k = K;
        // The header's KDV is the sum of per-line VAT already rounded to 2 places, not VAT
        // recomputed on the total. Example: a line with Net 118 and Kdv 18 contributes 118 −
        // 118/1.18 = 18.00.
        decimal kdv = sepet.Sum(s => KdvTutari(s));
        using SqlConnection con = DbBaglanti.Ac(Oturum.Dize);
        using SqlTransaction tr = con.BeginTransaction();
        // The connection and transaction are disposed on every path; the header, deletions and
        // line inserts either all commit or all roll back.
        try
        {
            // One parameter set serves both INSERT and UPDATE. @HESAP is cariId or null. @CARI
            // prefers the student card, then cariId, then null, so a non-student sale has the same
            // value in both.
            var baslik = new (string, object?)[]
            {
                ("@F", k.FirmaId), ("@SUBE", k.SubeId), ("@DEPO", k.DepoId), ("@TARIH", GunSonuServis.ProgramTarihi()),
                ("@TT", brut), ("@TOPLAM", net), ("@NAKIT", nakit), ("@KART", karti), ("@ACIK", acik),
                ("@INDORAN", indOran), ("@INDTUTAR", indTutar), ("@KDV", kdv), ("@TIP", islemTipi),
                ("@HESAP", cariId > 0 ? cariId : null), ("@CARI", ogrenciCariId > 0 ? ogrenciCariId : cariId > 0 ? cariId : null),
                ("@KADEME", fiyatKademe), ("@YETKILI", k.Kodu), ("@U", k.NovaUserId), ("@ACK", aciklama),
            };
            // Insert path: TARIH is the program's business date from GunSonuServis, while
            // GERCEKTARIH is the server's wall-clock time. SCOPE_IDENTITY returns the new
            // DEPOFISID within this statement batch.
            if (fisId <= 0)
            {
                fisId = Convert.ToInt32(Komut(con, tr, @"INSERT INTO TUKETIMFIS (FIRMAID, SUBEID, CDEPOID, GDEPOID, TARIH, GERCEKTARIH,
                         ISLEM, TTUTAR, TOPLAM, NAKIT, KKARTI, ACIK, INDORAN, INDTUTAR, KDV, OTV, OIV, ISLEMTIPI,
                         HESAPID, CARIID, FIYATKADEME, YETKILI, USERID, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @DEPO, 0, @TARIH, GETDATE(), 'SATIS', @TT, @TOPLAM, @NAKIT, @KART, @ACIK,
                         @INDORAN, @INDTUTAR, @KDV, 0, 0, @TIP, @HESAP, @CARI, @KADEME, @YETKILI, @U, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", baslik).ExecuteScalar());
            }
            else
            {
                // The update leaves TARIH, SUBEID, USERID, ISLEM and ACIKLAMA unchanged, so a
                // rewritten receipt keeps its original date, branch, owner and description. The
                // extra unused parameters are sent harmlessly.
                Komut(con, tr, @"UPDATE TUKETIMFIS SET TTUTAR=@TT, TOPLAM=@TOPLAM, NAKIT=@NAKIT, KKARTI=@KART, ACIK=@ACIK,
                         INDORAN=@INDORAN, INDTUTAR=@INDTUTAR, KDV=@KDV, ISLEMTIPI=@TIP, HESAPID=@HESAP, CARIID=@CARI,
                         FIYATKADEME=@KADEME, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE DEPOFISID=@ID AND FIRMAID=@F",
                    baslik.Append(("@ID", fisId)).ToArray()).ExecuteNonQuery();
                // Lines and payment rows are deleted and only the lines are re-inserted below, so
                // payment rows stay empty until OdemeKaydet writes them again.
                Komut(con, tr, "DELETE FROM TUKETIMFISISL WHERE DEPOFISID=@ID", ("@ID", fisId)).ExecuteNonQuery();
                Komut(con, tr, "DELETE FROM SATISODEME WHERE DEPOFISID=@ID", ("@ID", fisId)).ExecuteNonQuery();
            }
            foreach (SepetSatir s in sepet)
            {
                // A missing or non-positive multiplier is treated as 1 so the division below never
                // divides by zero.
                decimal katsayi = s.Katsayi > 0 ? s.Katsayi : 1m;
                // MIKTAR and BFIYAT hold base-unit values; FMIKTAR and FBFIYAT hold what was
                // scanned. Example: 2 packs of 6 at 60 each store MIKTAR 12, FMIKTAR 2, BFIYAT 10,
                // FBFIYAT 60. FBMALIYET takes MALIYET when non-zero, else SALISFIYAT. A line
                // without stock stores STOKID null.
                Komut(con, tr, @"INSERT INTO TUKETIMFISISL (DEPOFISID, FIRMAID, STOKID, ACIKLAMA, BARKOD, BIRIM,
                         MIKTAR, FMIKTAR, BFIYAT, FBFIYAT, INDORAN, KDVORAN, KDV, OTV, OIV, TUTAR, KATSAYI,
                         SFIYAT1, SDOVIZ, KUR, RENKID, BEDENID, OZELFIYAT, SILINDI, FBMALIYET)
                  VALUES (@ID, @F, @STOK, @ADI, @BARKOD, @BIRIM, @MIKTAR, @FMIKTAR, @BFIYAT, @FBFIYAT, @IND, @KDVO,
                         @KDV, 0, 0, @TUTAR, @KAT, @HAM, @DOVIZ, @KUR, @RENK, @BEDEN, @OZEL, 0,
                         (SELECT CASE WHEN ISNULL(MALIYET,0)<>0 THEN MALIYET ELSE ISNULL(SALISFIYAT,0) END FROM STOK WHERE STOKID=@STOK))",
                    ("@ID", fisId), ("@F", k.FirmaId), ("@STOK", s.StokId > 0 ? s.StokId : null), ("@ADI", s.Adi),
                    ("@BARKOD", s.Barkod), ("@BIRIM", s.Birim), ("@MIKTAR", s.Miktar * katsayi), ("@FMIKTAR", s.Miktar),
                    ("@BFIYAT", s.BirimFiyat / katsayi), ("@FBFIYAT", s.BirimFiyat), ("@IND", s.IndirimOrani),
                    ("@KDVO", s.Kdv), ("@KDV", KdvTutari(s)), ("@TUTAR", s.Net), ("@KAT", katsayi),
                    ("@HAM", s.AktifHam), ("@DOVIZ", s.AktifDoviz), ("@KUR", s.AktifKur),
                    ("@RENK", s.RenkId), ("@BEDEN", s.BedenId), ("@OZEL", s.OzelFiyat ? 1 : 0)).ExecuteNonQuery();
            }
            // Commit happens only after the header and every line succeed; the id returned is the
            // new one on insert or the given one on update.
            tr.Commit();
            return fisId;
        }
        catch
        {
            // A failing rollback is swallowed so the exception that aborted the work is the one
            // rethrown to the caller.
            try { tr.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>KDV dahil satır tutarının içindeki KDV.</summary>
    private static decimal KdvTutari(SepetSatir s) =>
        s.Kdv > 0 ? decimal.Round(s.Net - s.Net / (1m + s.Kdv / 100m), 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// Every command is enlisted in the caller's transaction with a 60-second timeout; the caller
    /// runs and disposes it.
    /// </summary>
    private static SqlCommand Komut(SqlConnection con, SqlTransaction tr, string sql, params (string ad, object? deger)[] p)
    {
        var cmd = new SqlCommand(sql, con, tr) { CommandTimeout = 60 };
        // Null values become DBNull.Value, which is how optional ids such as RENKID and HESAPID
        // are written as SQL NULL.
        foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Ödeme kırılımını (nakit / kart / döviz / açık) fişe yazar; varsa eskisini siler.</summary>
    public static void OdemeKaydet(int fisId, IReadOnlyList<SatisOdemeRow> kalemler)
    {
        // Without a receipt id or a list nothing happens. An empty list still deletes all existing
        // payment rows and writes none.
        if (fisId <= 0 || kalemler == null) return;
        // Delete and inserts are separate statements without a shared transaction, each running on
        // its own.
        SpHelper.SorguCalistir("DELETE FROM SATISODEME WHERE DEPOFISID=@D", ("@D", fisId));
        // A non-positive rate is stored as 1 and a blank currency as "TL", so each row is a valid
        // TL amount when no currency is given; a non-positive CariId is stored as NULL.
        foreach (SatisOdemeRow o in kalemler)
            SpHelper.SorguCalistir(@"INSERT INTO SATISODEME (DEPOFISID, FIRMAID, ODEMETURID, ODEMETURU, TUTAR, KUR, DOVIZ, CARIID, ACIKLAMA, TARIH)
                  VALUES (@D, @F, @TIP, @TUR, @TUTAR, @KUR, @DOVIZ, @CARI, @ACK, GETDATE())",
                ("@D", fisId), ("@F", K.FirmaId), ("@TIP", o.IslemTipi), ("@TUR", o.OdemeTuru), ("@TUTAR", o.Tutar),
                ("@KUR", o.Kur <= 0 ? 1m : o.Kur), ("@DOVIZ", string.IsNullOrWhiteSpace(o.Doviz) ? "TL" : o.Doviz),
                ("@CARI", o.CariId > 0 ? o.CariId : null), ("@ACK", o.Aciklama));
    }

    /// <summary>Yazarkasanın verdiği fiş numarasını satışa yazar (resmi fiş işareti).</summary>
    public static void OkcFisNoYaz(int fisId, uint okcFisNo)
    {
        // A zero fiscal number is ignored; the unsigned value is stored as its decimal text.
        if (fisId <= 0 || okcFisNo == 0) return;
        SpHelper.SorguCalistir("UPDATE TUKETIMFIS SET OKCFISNO=@N WHERE DEPOFISID=@D AND FIRMAID=@F",
            ("@N", okcFisNo.ToString()), ("@D", fisId), ("@F", K.FirmaId));
    }

    /// <summary>
    /// Fişi iptal eder (SIL=1) ve bağlı açık hesap muhasebe fişini geçersiz sayar. Yalnız bu şubenin,
    /// iptal edilmemiş fişi; iptal edildiyse true.
    /// </summary>
    public static bool FisIptal(int fisId)
    {
        // MUHFISID is read before voiding because the void below does not report it. This read has
        // no branch filter; the update does.
        object? muh = SpHelper.Skaler("SELECT ISNULL(MUHFISID,0) FROM TUKETIMFIS WITH (NOLOCK) WHERE DEPOFISID=@D AND FIRMAID=@F",
            ("@D", fisId), ("@F", K.FirmaId));
        // The branch and not-yet-void conditions make a second cancel, or a cancel from another
        // branch, match no row.
        int n = SpHelper.SorguCalistir(@"UPDATE TUKETIMFIS SET SIL=1, DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE DEPOFISID=@D AND FIRMAID=@F AND SUBEID=@S AND ISNULL(SIL,0)=0",
            ("@U", K.NovaUserId), ("@D", fisId), ("@F", K.FirmaId), ("@S", K.SubeId));
        // When nothing was voided the linked voucher is left untouched and no log entry is
        // written.
        if (n == 0) return false;
        int muhFis = muh == null ? 0 : Convert.ToInt32(muh);
        if (muhFis > 0)
            SpHelper.SorguCalistir("UPDATE MUH_FIS SET SIL=-2, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FISID=@M AND FIRMAID=@F",
                ("@U", K.NovaUserId), ("@M", muhFis), ("@F", K.FirmaId));
        LogServis.Sil("TUKETIMFIS", fisId, $"Satış Fişi İptal \\ {fisId}");
        return true;
    }

    // ==================== Bekletilen fişler ====================

    /// <summary>Sepeti bekletilen fiş olarak yazar ve numarasını döner.</summary>
    public static int Beklet(List<SepetSatir> sepet, decimal brut)
    {
        // An empty basket throws before any write, as in SatisKaydet.
        if (sepet == null || sepet.Count == 0) throw new Exception("Sepet boş — bekletilecek satır yok.");
        // Net and gross are both the gross amount; payment type, payments and customer are zero,
        // price tier is 1, and the description is Bekleme. This is what the hold queries filter
        // on.
        int id = FisYaz(0, sepet, brut, brut, 0, 0, 0, 0, 0, 0, 0, 1, 0, Bekleme);
        LogServis.Ekle("TUKETIMFIS", id, $"Fiş Bekletildi \\ {id} \\ {brut:N2} TL");
        return id;
    }

    /// <summary>Kullanıcının bu şubedeki en son bekletilen fişi; yoksa 0.</summary>
    public static int SonBekleyenId()
    {
        // Only the current user's held receipts in this branch count; the highest DEPOFISID is
        // treated as the latest.
        object? v = SpHelper.Skaler(@"SELECT TOP 1 DEPOFISID FROM TUKETIMFIS WITH (NOLOCK)
              WHERE FIRMAID=@F AND SUBEID=@S AND USERID=@U AND ACIKLAMA=@B AND ISNULL(SIL,0)=0
              ORDER BY DEPOFISID DESC",
            ("@F", K.FirmaId), ("@S", K.SubeId), ("@U", K.NovaUserId), ("@B", Bekleme));
        // No held receipt yields 0, which callers can test like any other non-positive id.
        return v == null ? 0 : Convert.ToInt32(v);
    }

    /// <summary>Numara, bu şubede hâlâ bekleyen bir fişe mi ait.</summary>
    public static bool BeklemeFisiMi(int id) =>
        Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM TUKETIMFIS WITH (NOLOCK)
              WHERE DEPOFISID=@D AND FIRMAID=@F AND SUBEID=@S AND ACIKLAMA=@B AND ISNULL(SIL,0)=0",
            ("@D", id), ("@F", K.FirmaId), ("@S", K.SubeId), ("@B", Bekleme)) ?? 0) > 0;

    /// <summary>Bekletilen fişin satırları (sepete yüklenecek biçimde).</summary>
    public static List<SepetSatir> BekleGetir(int id) => FisSatirlari(id);

    /// <summary>
    /// Bekleyen fişi atomik olarak sahiplenir (bekleme kaydı kapatılır). Başka kasa daha önce
    /// aldıysa false.
    /// </summary>
    public static bool BekleSahiplen(int id) =>
        SpHelper.SorguCalistir(@"UPDATE TUKETIMFIS SET SIL=1, DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE DEPOFISID=@D AND FIRMAID=@F AND ACIKLAMA=@B AND ISNULL(SIL,0)=0",
            ("@U", K.NovaUserId), ("@D", id), ("@F", K.FirmaId), ("@B", Bekleme)) > 0;

    /// <summary>Bekletilen fişi listeden kaldırır.</summary>
    public static void BekleSil(int id) => BekleSahiplen(id);

    /// <summary>Bu şubede bekleyen fişler, yeniden eskiye.</summary>
    public static List<BekleFis> BeklemeListesi()
    {
        // Unlike SonBekleyenId, the list covers held receipts of every user in the branch.
        var sonuc = new List<BekleFis>();
        // The line count skips lines flagged SILINDI; GERCEKTARIH falls back to TARIH when missing
        // so the time column always has a value.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT f.DEPOFISID, f.TARIH, ISNULL(f.GERCEKTARIH, f.TARIH) AS GERCEKTARIH,
                     ISNULL(f.TTUTAR,0) AS TUTAR,
                     (SELECT COUNT(*) FROM TUKETIMFISISL i WITH (NOLOCK) WHERE i.DEPOFISID=f.DEPOFISID AND ISNULL(i.SILINDI,0)=0) AS SATIR
              FROM TUKETIMFIS f WITH (NOLOCK)
              WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.ACIKLAMA=@B AND ISNULL(f.SIL,0)=0
              ORDER BY f.DEPOFISID DESC",
            ("@F", K.FirmaId), ("@S", K.SubeId), ("@B", Bekleme)).Rows)
        {
            // Only the clock time of the real timestamp is shown; the date comes from TARIH, the
            // business date.
            DateTime g = Convert.ToDateTime(r["GERCEKTARIH"]);
            sonuc.Add(new BekleFis(r.Tam("DEPOFISID"), Convert.ToDateTime(r["TARIH"]).Date, g.ToString("HH:mm"),
                r.Ondalik("TUTAR"), r.Tam("SATIR")));
        }
        return sonuc;
    }

    // ==================== Fiş okuma ====================

    /// <summary>Fişin satırları sepet satırı olarak (düzeltme / bekletilenden çağırma).</summary>
    public static List<SepetSatir> FisSatirlari(int fisId)
    {
        // Lines are returned in insertion order (DEPOFISISLID), with lines flagged SILINDI left
        // out; there is no firm filter, only the receipt id.
        var sonuc = new List<SepetSatir>();
        // FMIKTAR and FBFIYAT fall back to MIKTAR and BFIYAT when null, so rows without
        // scanned-unit values load their base-unit quantity and price.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT ISNULL(STOKID,0) AS STOKID, ISNULL(ACIKLAMA,'') AS ADI,
                     ISNULL(BARKOD,'') AS BARKOD, ISNULL(BIRIM,'AD') AS BIRIM, ISNULL(FMIKTAR,MIKTAR) AS MIKTAR,
                     ISNULL(FBFIYAT,BFIYAT) AS FIYAT, ISNULL(INDORAN,0) AS INDORAN, ISNULL(KDVORAN,0) AS KDVORAN,
                     ISNULL(KATSAYI,1) AS KATSAYI, ISNULL(SFIYAT1,0) AS HAM, ISNULL(SDOVIZ,'TL') AS DOVIZ,
                     ISNULL(KUR,1) AS KUR, RENKID, BEDENID, ISNULL(OZELFIYAT,0) AS OZELFIYAT
              FROM TUKETIMFISISL WITH (NOLOCK)
              WHERE DEPOFISID=@D AND ISNULL(SILINDI,0)=0
              ORDER BY DEPOFISISLID",
            ("@D", fisId)).Rows)
        {
            decimal fiyat = r.Ondalik("FIYAT");
            decimal ham = r.Ondalik("HAM");
            // Multiplier and rate fall back to 1 when not positive, and colour and size ids to
            // null when not positive, matching what FisYaz writes.
            sonuc.Add(new SepetSatir
            {
                StokId = r.Tam("STOKID"), Adi = r.Str("ADI"), Barkod = r.Str("BARKOD"), Birim = r.Str("BIRIM", "AD"),
                Miktar = r.Ondalik("MIKTAR"), BirimFiyat = fiyat, IndirimOrani = r.Ondalik("INDORAN"),
                Kdv = r.Ondalik("KDVORAN"), Katsayi = r.Ondalik("KATSAYI") > 0 ? r.Ondalik("KATSAYI") : 1m,
                // The stored line price is the one charged; tier 1 keeps it so a re-pricing starts there.
                SFiyat1 = ham > 0 ? ham : fiyat, Sdoviz1 = r.Str("DOVIZ", "TL"), Kur = r.Ondalik("KUR") > 0 ? r.Ondalik("KUR") : 1m,
                RenkId = r.Tam("RENKID") > 0 ? r.Tam("RENKID") : null, BedenId = r.Tam("BEDENID") > 0 ? r.Tam("BEDENID") : null,
                OzelFiyat = r.Bool("OZELFIYAT"),
            });
        }
        return sonuc;
    }

    /// <summary>Fiş satırları (yazdırma / gösterme için).</summary>
    public static List<FisKalem> FisKalemleri(int fisId)
    {
        // Same line selection and fallbacks as FisSatirlari, reduced to the fields a printed or
        // displayed line needs.
        var sonuc = new List<FisKalem>();
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT ISNULL(ACIKLAMA,'') AS ADI, ISNULL(FMIKTAR,MIKTAR) AS MIKTAR,
                     ISNULL(FBFIYAT,BFIYAT) AS FIYAT, ISNULL(TUTAR,0) AS TUTAR, ISNULL(KDVORAN,0) AS KDVORAN,
                     ISNULL(BARKOD,'') AS BARKOD, ISNULL(INDORAN,0) AS INDORAN
              FROM TUKETIMFISISL WITH (NOLOCK)
              WHERE DEPOFISID=@D AND ISNULL(SILINDI,0)=0
              ORDER BY DEPOFISISLID",
            ("@D", fisId)).Rows)
            sonuc.Add(new FisKalem(r.Str("ADI"), r.Ondalik("MIKTAR"), r.Ondalik("FIYAT"), r.Ondalik("TUTAR"),
                r.Ondalik("KDVORAN"), r.Str("BARKOD"), r.Ondalik("INDORAN")));
        return sonuc;
    }

    /// <summary>
    /// Fişin ödeme satırları; kayıtlı ödeme kırılımı yoksa başlıktaki nakit / kart / açık tutarlardan
    /// kurulur.
    /// </summary>
    public static List<(string Odeme, decimal Tutar, string Birim)> FisOdemeleri(int fisId, decimal nakit, decimal kart, decimal acik)
    {
        // Stored payment rows, when any exist, are returned in their stored order and the header
        // amounts passed in are ignored.
        var sonuc = new List<(string, decimal, string)>();
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT ISNULL(ODEMETURU,'') AS ODEMETURU, ISNULL(TUTAR,0) AS TUTAR,
                     LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ
              FROM SATISODEME WITH (NOLOCK) WHERE DEPOFISID=@D ORDER BY SATISODEMEID",
            ("@D", fisId)).Rows)
            sonuc.Add((r.Str("ODEMETURU"), r.Ondalik("TUTAR"), r.Str("DOVIZ", "TL")));
        // A receipt with at least one SATISODEME row never reaches the header-based fallback.
        if (sonuc.Count > 0) return sonuc;
        // Fallback: only non-zero header amounts become rows, in the order cash, card, open
        // account, all in TL. A receipt with all three zero returns an empty list.
        if (nakit != 0) sonuc.Add(("Nakit", nakit, "TL"));
        if (kart != 0) sonuc.Add(("Kredi Kartı", kart, "TL"));
        if (acik != 0) sonuc.Add(("Açık Hesap", acik, "TL"));
        return sonuc;
    }

    /// <summary>Kullanıcının bu şubedeki son <paramref name="adet"/> satış fişi (bekletilenler hariç).</summary>
    public static List<SonFis> SonFisler(int adet)
    {
        // Only this user's non-void sales in this branch, excluding held receipts, newest id
        // first.
        var sonuc = new List<SonFis>();
        // adet is raised to at least 1. ISNULL(ACIKLAMA,'') keeps receipts with a NULL
        // description, which a plain <> comparison would drop.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT TOP (@N) f.DEPOFISID, f.TARIH, ISNULL(f.GERCEKTARIH, f.TARIH) AS GERCEKTARIH,
                     ISNULL(f.TOPLAM,0) AS TOPLAM, ISNULL(f.NAKIT,0) AS NAKIT, ISNULL(f.KKARTI,0) AS KKARTI,
                     ISNULL(f.ACIK,0) AS ACIK, ISNULL(f.HESAPID,0) AS HESAPID,
                     (SELECT COUNT(*) FROM TUKETIMFISISL i WITH (NOLOCK) WHERE i.DEPOFISID=f.DEPOFISID AND ISNULL(i.SILINDI,0)=0) AS KALEM
              FROM TUKETIMFIS f WITH (NOLOCK)
              WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.USERID=@U AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>@B
              ORDER BY f.DEPOFISID DESC",
            ("@N", Math.Max(1, adet)), ("@F", K.FirmaId), ("@S", K.SubeId), ("@U", K.NovaUserId), ("@B", Bekleme)).Rows)
        {
            // As in BeklemeListesi, the date comes from the business date and the time from the
            // real timestamp.
            DateTime g = Convert.ToDateTime(r["GERCEKTARIH"]);
            sonuc.Add(new SonFis(r.Tam("DEPOFISID"), Convert.ToDateTime(r["TARIH"]).Date, g.ToString("HH:mm"),
                r.Ondalik("TOPLAM"), r.Tam("KALEM"), r.Ondalik("NAKIT"), r.Ondalik("KKARTI"), r.Ondalik("ACIK"), r.Tam("HESAPID")));
        }
        return sonuc;
    }

    /// <summary>Carinin tarih aralığındaki açık hesap satışlarının ürün satırları.</summary>
    public static List<AcikSatisUrun> CariAcikUrunler(int hesapId, DateTime t1, DateTime t2)
    {
        // Lines come from non-void, non-held sales of this customer with a positive open-account
        // amount. The whole receipt's lines are returned even when only part of it was on account.
        var sonuc = new List<AcikSatisUrun>();
        // The range covers t1's day through the end of t2's day, matched on the business date
        // TARIH; rows are ordered by date, receipt and line.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT f.TARIH, f.DEPOFISID, ISNULL(i.ACIKLAMA,'') AS ADI,
                     ISNULL(i.FMIKTAR,i.MIKTAR) AS MIKTAR, ISNULL(i.FBFIYAT,i.BFIYAT) AS FIYAT, ISNULL(i.TUTAR,0) AS TUTAR
              FROM TUKETIMFIS f WITH (NOLOCK)
              JOIN TUKETIMFISISL i WITH (NOLOCK) ON i.DEPOFISID=f.DEPOFISID AND ISNULL(i.SILINDI,0)=0
              WHERE f.FIRMAID=@F AND f.HESAPID=@H AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
                AND ISNULL(f.ACIK,0)>0 AND ISNULL(f.ACIKLAMA,'')<>@B
                AND f.TARIH>=@T1 AND f.TARIH<@T2
              ORDER BY f.TARIH, f.DEPOFISID, i.DEPOFISISLID",
            ("@F", K.FirmaId), ("@H", hesapId), ("@B", Bekleme), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1))).Rows)
            sonuc.Add(new AcikSatisUrun(Convert.ToDateTime(r["TARIH"]), r.Tam("DEPOFISID"), r.Str("ADI"),
                r.Ondalik("MIKTAR"), r.Ondalik("FIYAT"), r.Ondalik("TUTAR")));
        return sonuc;
    }
}
