/*
 * Manages the extra barcodes of a stock item in the BARKOD table, always scoped to the firm of the
 * logged-in user from Oturum.Kullanici. Lists and dictionaries are read through stored procedures,
 * while inserts, updates and deletes are parameterized SQL sent through SpHelper. Ekle and
 * Guncelle both run Kullanimda before writing, so a barcode is refused if it is already on a
 * non-deleted BARKOD row or is a stock's main barcode in the same firm. AnaBarkodGaranti skips
 * that guard and writes through SatirEkle directly. TopluOlustur combines Listele and Ekle to fill
 * the missing color and size pairs, and unit names become ids through a static cache that is
 * loaded once.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Çok-barkod yönetimi (Stok kartındaki Barkod sekmesi).
///
/// Yazma = BARKOD tablosuna doğrudan SQL; okuma = SP'ler:
///   MOBIL_BARKOD (liste), MOBIL_RENKLER/MOBIL_BEDENLER (varyant sözlüğü),
///   MOBIL_SBIRIM (birim sözlüğü). Yeni barkod StokKartServis.YeniBarkod ile alınır.
/// </summary>
public static class BarkodServis
{
    // =========================================================== LISTE / ARAMA
    /// <summary>Stoka bağlı barkod kodları.</summary>
    public static List<BarkodSatir> Listele(
        int stokId,
        IReadOnlyList<RenkTanim>? renkler = null,
        IReadOnlyList<BedenTanim>? bedenler = null)
    {
        var k = Oturum.Kullanici;
        // The firm, stock and not-deleted filter and the ordering go to MOBIL_BARKOD as one text
        // fragment in @PARAMETRE, with a row limit of 1000.
        var dt = SpHelper.SpTablo("MOBIL_BARKOD", ("@LIMIT", "1000"),
            ("@PARAMETRE",
                $" AND FIRMAID={k.FirmaId} AND STOKID={stokId} AND ISNULL(SIL,0)=0 ORDER BY BARKODID"));

        var liste = new List<BarkodSatir>();
        foreach (DataRow r in dt.Rows)
        {
            // Nullable columns become null rather than zero, so a missing price or variant stays
            // distinguishable from 0; Katsayi passes 1m as the fallback to Ondalik.
            var s = new BarkodSatir
            {
                BarkodId = r.Tam("BARKODID"),
                StokId = r.Tam("STOKID"),
                Barkod = r.Str("BARKOD").Trim(),
                Aciklama = r.Str("ACIKLAMA").Trim(),
                Birim = r.Str("BIRIM").Trim(),
                BirimId = r["BIRIMID"] != DBNull.Value ? r.Tam("BIRIMID") : null,
                Katsayi = r.Ondalik("DMIKTAR", 1m),
                RenkId = r["RENKID"] != DBNull.Value ? r.Tam("RENKID") : null,
                BedenId = r["BEDENID"] != DBNull.Value ? r.Tam("BEDENID") : null,
                Fiyat = r["FIYATI"] != DBNull.Value ? r.Ondalik("FIYATI") : null,
                BMiktar = r["BMIKTAR"] != DBNull.Value ? r.Ondalik("BMIKTAR") : null,
            };
            // Names are filled only when the caller supplies the dictionaries; an id with no
            // match, e.g. RenkId 7 when no color has Id 7, gives an empty name.
            if (s.RenkId is int rid && renkler != null)
                s.RenkAd = renkler.FirstOrDefault(x => x.Id == rid)?.ToString() ?? "";
            if (s.BedenId is int bid && bedenler != null)
                s.BedenAd = bedenler.FirstOrDefault(x => x.Id == bid)?.ToString() ?? "";
            liste.Add(s);
        }
        return liste;
    }

    /// <summary>
    /// Ana kart barkodunu, aynı kartta zaten varsa ATLAYARAK BARKOD'a ekler
    /// (kart kaydı sonrası garanti amaçlı). Ekle'nin uniqueness guard'ı ana
    /// barkodu da kapsadığı için "zaten var" diye atlardı.
    /// </summary>
    public static void AnaBarkodGaranti(int stokId, string barkod, string? birim)
    {
        // A null barcode becomes empty, and a non-positive stock id or a blank barcode returns
        // without touching the database.
        barkod = (barkod ?? "").Trim();
        if (stokId <= 0 || barkod.Length == 0) return;
        var k = Oturum.Kullanici;
        // The check covers only this stock and ignores SIL, so any existing row with the same
        // text, including a soft-deleted one, prevents a second insert.
        var varMi = SpHelper.Skaler(
            "SELECT TOP 1 BARKODID FROM BARKOD WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID=@S AND BARKOD=@B",
            ("@F", k.FirmaId), ("@S", stokId), ("@B", barkod));
        // A row that already exists ends the method here, so calling it after every save adds the
        // main barcode at most once.
        if (varMi != null) return;
        // SatirEkle is called instead of Ekle because Kullanimda would find this barcode as the
        // stock's own STOK.BARKOD and reject it.
        SatirEkle(new BarkodSatir { StokId = stokId, Barkod = barkod, Birim = birim ?? "" });
    }

    // ============================================================== CRUD
    /// <summary>Yeni barkod satırı. Geçersizse Exception — formun MessageBox'ı gösterir.</summary>
    public static int Ekle(BarkodSatir b)
    {
        var bc = (b.Barkod ?? "").Trim();
        if (bc.Length == 0) throw new Exception("Barkod boş olamaz.");

        // Passing no excluded id means every existing BARKOD row takes part in the duplicate
        // search.
        var kullanan = Kullanimda(bc);
        if (kullanan != null) throw new Exception("Bu barkod zaten kayıtlı: " + kullanan);

        return SatirEkle(b);
    }

    private static int SatirEkle(BarkodSatir b)
    {
        var k = Oturum.Kullanici;
        var bc = (b.Barkod ?? "").Trim();
        // The new row takes the branch stored on its stock; when no stock row is found for this
        // firm, the session's SubeId is used instead.
        var sube = SpHelper.Skaler(
            "SELECT SUBEID FROM STOK WITH (NOLOCK) WHERE STOKID=@S AND FIRMAID=@F",
            ("@S", b.StokId), ("@F", k.FirmaId)) ?? k.SubeId;

        // The insert and SCOPE_IDENTITY run in one batch, so the returned id is the one generated
        // by this insert.
        const string sql = @"
            INSERT INTO BARKOD (FIRMAID, SUBEID, STOKID, BARKOD, ACIKLAMA, BIRIMID, BIRIM,
                                DMIKTAR, RENKID, BEDENID, FIYATI, BMIKTAR)
            VALUES (@FIRMAID, @SUBEID, @STOKID, @BARKOD, @ACIKLAMA, @BIRIMID, @BIRIM,
                    @DMIKTAR, @RENKID, @BEDENID, @FIYATI, @BMIKTAR);
            SELECT CAST(SCOPE_IDENTITY() AS INT)";
        // An explicit BirimId wins, and only without one is the unit name looked up. A Katsayi of
        // 0 or -2 is stored as 1.
        var r = SpHelper.Skaler(sql,
            ("@FIRMAID", k.FirmaId),
            ("@SUBEID", sube),
            ("@STOKID", b.StokId),
            ("@BARKOD", bc),
            ("@ACIKLAMA", b.Aciklama ?? ""),
            ("@BIRIMID", (object?)(b.BirimId ?? BirimIdBul(b.Birim))),
            ("@BIRIM", b.Birim ?? ""),
            ("@DMIKTAR", b.Katsayi <= 0 ? 1m : b.Katsayi),
            ("@RENKID", (object?)b.RenkId),
            ("@BEDENID", (object?)b.BedenId),
            ("@FIYATI", (object?)b.Fiyat),
            ("@BMIKTAR", (object?)b.BMiktar));
        // Returns 0 when the batch produced no identity value.
        return r != null ? Convert.ToInt32(r) : 0;
    }

    /// <summary>
    /// Guncelle rewrites every editable column but leaves STOKID and SUBEID as they are. It needs a
    /// selected row id, and it passes that id to Kullanimda so that a row saved with its own
    /// unchanged barcode is not reported as a duplicate.
    /// </summary>
    public static void Guncelle(BarkodSatir b)
    {
        var k = Oturum.Kullanici;
        var bc = (b.Barkod ?? "").Trim();
        if (bc.Length == 0) throw new Exception("Barkod boş olamaz.");
        if (b.BarkodId <= 0) throw new Exception("Güncellenecek barkod satırı seçilmedi.");

        var kullanan = Kullanimda(bc, b.BarkodId);
        if (kullanan != null) throw new Exception("Bu barkod zaten kayıtlı: " + kullanan);

        const string sql = @"
            UPDATE BARKOD SET
                BARKOD=@BARKOD, ACIKLAMA=@ACIKLAMA, BIRIMID=@BIRIMID, BIRIM=@BIRIM,
                DMIKTAR=@DMIKTAR, RENKID=@RENKID, BEDENID=@BEDENID, FIYATI=@FIYATI, BMIKTAR=@BMIKTAR
            WHERE BARKODID=@BARKODID AND FIRMAID=@FIRMAID";
        SpHelper.SorguCalistir(sql,
            ("@BARKOD", bc),
            ("@ACIKLAMA", b.Aciklama ?? ""),
            ("@BIRIMID", (object?)(b.BirimId ?? BirimIdBul(b.Birim))),
            ("@BIRIM", b.Birim ?? ""),
            ("@DMIKTAR", b.Katsayi <= 0 ? 1m : b.Katsayi),
            ("@RENKID", (object?)b.RenkId),
            ("@BEDENID", (object?)b.BedenId),
            ("@FIYATI", (object?)b.Fiyat),
            ("@BMIKTAR", (object?)b.BMiktar),
            ("@BARKODID", b.BarkodId),
            ("@FIRMAID", k.FirmaId));
    }

    /// <summary>
    /// The row is deleted outright rather than flagged in SIL; the FIRMAID condition means an id
    /// belonging to another firm removes nothing.
    /// </summary>
    public static void Sil(int barkodId)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir("DELETE FROM BARKOD WHERE BARKODID=@B AND FIRMAID=@F",
            ("@B", barkodId), ("@F", k.FirmaId));
    }

    /// <summary>
    /// Barkod uniqueness guard — barkod alanı firma genelinde benzersiz.
    /// 1) BARKOD tablosunda aynı barkod (silinmemiş) varsa → o stok adı.
    /// 2) Yoksa ana barkod (STOK.BARKOD) olarak kullanılıyorsa → o stok adı.
    /// Bulunmazsa null.
    /// </summary>
    public static string? Kullanimda(string barkod, int haricBarkodId = 0)
    {
        var k = Oturum.Kullanici;
        // Step one joins BARKOD to STOK to return the owning stock name; with the default
        // exclusion of 0 every row is considered.
        var bulunan = SpHelper.Skaler(@"
            SELECT TOP 1 S.ADI
            FROM BARKOD B WITH (NOLOCK)
            JOIN STOK S WITH (NOLOCK) ON S.STOKID=B.STOKID AND S.FIRMAID=B.FIRMAID
            WHERE B.FIRMAID=@F AND B.BARKOD=@B AND ISNULL(B.SIL,0)=0 AND B.BARKODID<>@HARIC",
            ("@F", k.FirmaId), ("@B", barkod), ("@HARIC", haricBarkodId)) as string;
        // A blank or whitespace name counts as not found, and the search continues with main
        // barcodes.
        if (!string.IsNullOrWhiteSpace(bulunan)) return bulunan.Trim();

        // Main barcodes are checked without any row exclusion, so a barcode equal to any
        // non-deleted stock's STOK.BARKOD is always reported.
        var anaBarkod = SpHelper.Skaler(
            "SELECT TOP 1 ADI FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND BARKOD=@B AND ISNULL(SIL,0)=0",
            ("@F", k.FirmaId), ("@B", barkod)) as string;
        return string.IsNullOrWhiteSpace(anaBarkod) ? null : anaBarkod.Trim();
    }

    // =========================================================== ÖNİZLEME
    /// <summary>
    /// Merkezde bu barkodla eşleşen stoklar (ana barkod VE barkod tablosunu tara).
    /// </summary>
    public sealed record MerkezSonuc(string Barkod, string Adi, string Birim, decimal Fiyat, string Doviz)
    {
        /// <summary>
        /// TL prices show only the number, e.g. 12.5 TL gives "12.50", while 3 USD gives "3.00
        /// USD"; the decimal separator follows the current culture.
        /// </summary>
        public string FiyatGoster =>
            Doviz.Equals("TL", StringComparison.OrdinalIgnoreCase) ? $"{Fiyat:0.00}" : $"{Fiyat:0.00} {Doviz}";
    }

    /// <summary>
    /// MerkezdenAra queries the central database, and the query has no firm filter, so matches from
    /// every firm are included.
    /// </summary>
    public static List<MerkezSonuc> MerkezdenAra(string barkod, int adet = 25)
    {
        // Main-barcode and BARKOD matches are unioned, and rows with the same name, unit, price
        // and currency are grouped and ranked by how often they occur. For example, three stocks
        // named Cola at 10 TL outrank a single other match. Missing units default to AD, prices to
        // 0 and currency to TL.
        const string sql = @"
            ;WITH Eslesen AS (
                SELECT ADI, ISNULL(BIRIM,'AD') AS BIRIM, ISNULL(SFIYAT1,0) AS SFIYAT1,
                       LTRIM(RTRIM(ISNULL(SDOVIZ1,'TL'))) AS SDOVIZ1
                FROM STOK WITH (NOLOCK)
                WHERE BARKOD=@B AND ISNULL(SIL,0)=0 AND ISNULL(ADI,'')<>''
                UNION ALL
                SELECT S.ADI, ISNULL(S.BIRIM,'AD') AS BIRIM, ISNULL(S.SFIYAT1,0) AS SFIYAT1,
                       LTRIM(RTRIM(ISNULL(S.SDOVIZ1,'TL'))) AS SDOVIZ1
                FROM BARKOD B WITH (NOLOCK)
                JOIN STOK S WITH (NOLOCK) ON S.STOKID=B.STOKID AND S.FIRMAID=B.FIRMAID
                WHERE B.BARKOD=@B AND ISNULL(B.SIL,0)=0 AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ADI,'')<>''
            )
            SELECT TOP (@ADET) ADI, BIRIM, SFIYAT1, SDOVIZ1, COUNT(*) AS ADET
            FROM Eslesen
            GROUP BY ADI, BIRIM, SFIYAT1, SDOVIZ1
            ORDER BY COUNT(*) DESC";
        // adet caps the number of grouped rows, and the ADET count column is not carried into
        // MerkezSonuc.
        var dt = SpHelper.SorguTablo(DbBaglanti.MerkezDizesi(), sql, ("@B", barkod), ("@ADET", adet));
        var sonuc = new List<MerkezSonuc>();
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new MerkezSonuc(barkod, r.Str("ADI"), r.Str("BIRIM"), r.Ondalik("SFIYAT1"), r.Str("SDOVIZ1")));
        return sonuc;
    }

    // =========================================================== VARYANT SÖZLÜĞÜ
    /// <summary>MOBIL_RENKLER ile renk sözlüğü.</summary>
    public static List<RenkTanim> Renkler()
    {
        var k = Oturum.Kullanici;
        try
        {
            // Each row becomes RenkTanim(RENKLERID, trimmed code, trimmed name), in color-code
            // order; any failure yields an empty list.
            var dt = SpHelper.SpTablo("MOBIL_RENKLER", ("@LIMIT", "1000"),
                ("@PARAMETRE", $" AND FIRMAID={k.FirmaId} AND ISNULL(SIL,0)=0 ORDER BY RENKKODU"));
            var liste = new List<RenkTanim>();
            foreach (DataRow r in dt.Rows)
                liste.Add(new RenkTanim(r.Tam("RENKLERID"), r.Str("RENKKODU").Trim(), r.Str("RENKADI").Trim()));
            return liste;
        }
        catch { return new List<RenkTanim>(); } // hata olursa boş dön, ekran çökmesin
    }

    /// <summary>MOBIL_BEDENLER ile beden sözlüğü.</summary>
    public static List<BedenTanim> Bedenler()
    {
        var k = Oturum.Kullanici;
        try
        {
            // Each row becomes BedenTanim(BEDENLERID, trimmed size, trimmed description); a
            // failure returns an empty list, as in Renkler.
            var dt = SpHelper.SpTablo("MOBIL_BEDENLER", ("@LIMIT", "1000"),
                ("@PARAMETRE", $" AND FIRMAID={k.FirmaId} AND ISNULL(SIL,0)=0 ORDER BY BEDEN"));
            var liste = new List<BedenTanim>();
            foreach (DataRow r in dt.Rows)
                liste.Add(new BedenTanim(r.Tam("BEDENLERID"), r.Str("BEDEN").Trim(), r.Str("BEDENACIKLAMA").Trim()));
            return liste;
        }
        catch { return new List<BedenTanim>(); }
    }

    // =========================================================== TOPLU ÜRETİM
    /// <summary>Renk × beden çarpımıyla tüm eksik kombinasyonlar için yeni barkod üretip BARKOD'a yazar.</summary>
    public static int TopluOlustur(int stokId, string? birim, IReadOnlyList<RenkTanim> renkler, IReadOnlyList<BedenTanim> bedenler)
    {
        // Existing pairs are read once before the loop. Two colors by three sizes with one pair
        // present inserts five barcodes and returns 5. An exception from YeniBarkod or Ekle stops
        // the loop, and earlier inserts are not undone.
        var mevcut = Listele(stokId);
        int eklenen = 0;
        foreach (var r in renkler)
            foreach (var b in bedenler)
            {
                if (mevcut.Any(m => m.RenkId == r.Id && m.BedenId == b.Id)) continue;
                var bc = StokKartServis.YeniBarkod();
                if (bc.Length == 0) throw new Exception("Barkod üretilemedi (MOBIL_BARKOD_GETIR).");
                Ekle(new BarkodSatir { StokId = stokId, Barkod = bc, Birim = birim, RenkId = r.Id, BedenId = b.Id });
                eklenen++;
            }
        return eklenen;
    }

    // ---------------------------------------------------------- yardımcı
    private static List<ValueTuple<int, string>>? _birimOnbellek;

    /// <summary>
    /// Blank names return null. The unit list is loaded on the first call only and then reused for
    /// the whole process. The trimmed name is compared case-insensitively, and the first matching
    /// id is returned. Any error is swallowed and gives null. If loading fails, the cache stays
    /// null and the load is retried on the next call.
    /// </summary>
    private static int? BirimIdBul(string? birim)
    {
        if (string.IsNullOrWhiteSpace(birim)) return null;
        try
        {
            if (_birimOnbellek == null)
            {
                var lst = new List<ValueTuple<int, string>>();
                var dt = SpHelper.SpTablo("MOBIL_SBIRIM", ("@FIRMAID", Oturum.Kullanici.FirmaId));
                // Without a BIRIMID column, the cache is stored as an empty list, and every later
                // lookup returns null.
                if (dt.Columns.Contains("BIRIMID"))
                    foreach (DataRow r in dt.Rows)
                        lst.Add(((r.Tam("BIRIMID")), r.Str("BIRIM").Trim()));
                _birimOnbellek = lst;
            }
            foreach (var (id, ad) in _birimOnbellek)
                if (ad.Equals(birim.Trim(), StringComparison.OrdinalIgnoreCase)) return id;
        }
        catch { }
        return null;
    }
}
