/*
 * Reads and writes the firm's accounts in MUH_HESAP for the logged-in user, and almost every query
 * filters on Oturum.Kullanici.FirmaId. It lists, searches and loads accounts into CariSatir
 * through one mapper, Oku, and it adds, updates, bulk-updates, soft-deletes and restores them.
 * After a single add or update it writes the e-invoice PK and recomputes the UCHESAP leaf flag
 * along the dotted code chain; both steps swallow their own errors. Balances, statements and the
 * mizan come from stored procedures, and child totals are rolled up to every existing ancestor
 * code by cutting the code at its last dot. Two static caches are shared across calls: the
 * account-type list and, per connection string, whether the EFATURAPK column exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Cari hesap ekran işlemleri — Cari Hesap Ekle/Sil/Düzelt (CHekle/CHsil/CHduzelt).</summary>
public static class CariServis
{
    /// <summary>
    /// Account-type cache. Only HesapTipleri assigns it and nothing here resets it, so the first
    /// result, including the fallback list, stays for the life of the process.
    /// </summary>
    private static List<HesapTip>? _tipOnbellek;

    /// <summary>
    /// SQL expression that expects the outer table aliased as H. It yields 0 (main account) when
    /// the trimmed code is two characters or shorter, or when another account of the same firm has
    /// a code that starts with this code plus a dot. Otherwise it yields 1 (leaf). Examples: "120"
    /// with "120.001" present gives 0, "120.001" with no children gives 1, and "12" gives 0 on
    /// length alone. A code soft-deleted by Sil gains an X prefix, so it no longer matches as a
    /// child.
    /// </summary>
    private const string UcHesapIfade = @"CASE WHEN LEN(LTRIM(RTRIM(H.KODU))) <= 2
                 OR EXISTS (SELECT 1 FROM MUH_HESAP C WITH (NOLOCK)
                            WHERE C.FIRMAID = H.FIRMAID AND C.HESAPID <> H.HESAPID AND C.KODU LIKE H.KODU + '.%')
               THEN 0 ELSE 1 END";

    /// <summary>
    /// Extra columns that GrupEkstre adds to every statement row. They are public so callers can
    /// read the owning account's name and id from the merged table.
    /// </summary>
    public const string GrupHesapAdiKolon = "GRP_HESAPADI";
    public const string GrupHesapIdKolon = "GRP_HESAPID";

    /// <summary>Cari liste arama — en az 2 karakterle, açıklama/kod/GSM içinde ilk 20 kayıt.</summary>
    public static List<Cari> Ara(string q)
    {
        var sonuc = new List<Cari>();
        // Blank input, or fewer than two characters after trimming, returns the empty list without
        // touching the database.
        if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2) return sonuc;

        Kullanici k = Oturum.Kullanici;
        // Matches the trimmed text anywhere in description, code or GSM, for non-deleted accounts
        // whose type is in the fixed id set. At most 20 rows come back, ordered by description.
        var dt = SpHelper.SorguTablo(@"SELECT TOP 20 HESAPID, KODU, ACIKLAMA, ISNULL(GSM,'') AS GSM
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 AND HESAPTIPID IN (120,130,320,335,331,7)
                AND (ACIKLAMA LIKE @ARA OR KODU LIKE @ARA OR GSM LIKE @ARA)
              ORDER BY ACIKLAMA", ("@FIRMAID", k.FirmaId), ("@ARA", $"%{q.Trim()}%"));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new Cari(r.Tam("HESAPID", 0), r.Str("KODU"), r.Str("ACIKLAMA"), r.Str("GSM")));
        return sonuc;
    }

    /// <summary>Hesabın maliyetli-fiyat (GSFIYAT) ayarı.</summary>
    public static bool MaliyetliHesap(int hesapId)
    {
        try
        {
            object? v = SpHelper.Skaler("SELECT ISNULL(GSFIYAT,0) FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@H AND FIRMAID=@F",
                ("@H", hesapId), ("@F", Oturum.Kullanici.FirmaId));
            // True only when the stored value is exactly 1. A missing row (null), DBNull or any
            // exception gives false.
            return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
        }
        catch { return false; }
    }

    /// <summary>Hesabın risk limiti (MUH_HESAP.RISKLIMITI). Unset → 0.</summary>
    public static decimal RiskLimiti(int hesapId)
    {
        try
        {
            object? v = SpHelper.Skaler("SELECT ISNULL(RISKLIMITI,0) FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@H AND FIRMAID=@F",
                ("@H", hesapId), ("@F", Oturum.Kullanici.FirmaId));
            // A missing row or an error returns 0, the same value as an unset limit, so callers
            // cannot tell these cases apart.
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }
        catch { return 0m; }
    }

    /// <summary>
    /// Returns the cached list instance itself, so a caller that changes it changes the cache. The
    /// stored procedure is tried once, and a failure is swallowed.
    /// </summary>
    public static List<HesapTip> HesapTipleri()
    {
        if (_tipOnbellek != null) return _tipOnbellek;
        var liste = new List<HesapTip>();
        try
        {
            foreach (DataRow r in SpHelper.SpTablo("MOBIL_HESAPTIP").Rows)
                liste.Add(new HesapTip(r.Tam("HESAPTIPID", 0), r.Str("HESAPTIPADI").Trim()));
        }
        catch { }
        // When the procedure throws or returns no rows, four fixed types are used. This fallback
        // is cached too, so the procedure is not asked again.
        if (liste.Count == 0) // SP yoksa sahada en sık görülenler
            liste.AddRange(new[] { new HesapTip(120, "Cari Alıcı"), new HesapTip(320, "Cari Satıcı"), new HesapTip(100, "Kasa"), new HesapTip(102, "Banka") });
        _tipOnbellek = liste;
        return liste;
    }

    /// <summary>
    /// Builds the WHERE clause in steps (record state, optional type ids, search text, extra
    /// filter) and collects the matching parameters. It then maps each row through Oku.
    /// </summary>
    public static List<CariSatir> Listele(GridSorgu sorgu, IReadOnlyCollection<int>? hesapTipleri = null)
    {
        Kullanici k = Oturum.Kullanici;
        var param = new List<(string Ad, object Deger)>
        {
            ("@FIRMAID", k.FirmaId), ("@LIMIT", sorgu.Limit)
        };
        // SIL encodes the state: -1 is passive, 0 is active, and any other value (Sil writes -2)
        // is deleted. The card's "Hesap Aktif" box writes AKTIF, so AKTIF=0 counts as passive too.
        string durumKosul = sorgu.Durum switch
        {
            KayitDurum.Pasif  => "h.FIRMAID=@FIRMAID AND (ISNULL(h.SIL,0)=-1 OR (ISNULL(h.SIL,0)=0 AND ISNULL(h.AKTIF,1)=0))",
            KayitDurum.Silinen => "h.FIRMAID=@FIRMAID AND ISNULL(h.SIL,0) NOT IN (0,-1)",
            _                  => "h.FIRMAID=@FIRMAID AND ISNULL(h.SIL,0)=0 AND ISNULL(h.AKTIF,1)<>0"
        };
        // The record-state condition always carries the firm filter, so every later fragment is
        // ANDed onto it.
        string kosul = durumKosul;
        // The ids are ints, so they are joined straight into the IN list. An empty collection adds
        // no type filter, the same as null.
        if (hesapTipleri != null && hesapTipleri.Count > 0)
            kosul += " AND ISNULL(h.HESAPTIPID,0) IN (" + string.Join(",", hesapTipleri) + ")";

        if (!string.IsNullOrWhiteSpace(sorgu.Arama))
        {
            // Unlike Ara, this search also looks in UNVANI, and it adds no type restriction of its
            // own.
            kosul += " AND (h.KODU LIKE @ARA OR h.UNVANI LIKE @ARA OR h.ACIKLAMA LIKE @ARA OR h.GSM LIKE @ARA)";
            param.Add(("@ARA", $"%{sorgu.Arama.Trim()}%"));
        }
        if (!string.IsNullOrWhiteSpace(sorgu.FiltreSql))
        {
            // The caller's fragment is appended as is, and its parameters are added to the same
            // list. Their names must not clash with @FIRMAID, @LIMIT or @ARA, and any column
            // references must use the alias h.
            kosul += " AND " + sorgu.FiltreSql;
            foreach ((string ad, object deger) prm in sorgu.Parametreler) param.Add(prm);
        }

        // With no caller ordering, rows sort by code. A caller's ordering is appended as is and
        // must use the alias h.
        string siralama = string.IsNullOrWhiteSpace(sorgu.SiralamaSql) ? "h.KODU" : sorgu.SiralamaSql;

        // UNVANI falls back to ACIKLAMA when blank, while the raw values come back as the _HAM
        // columns so Oku can fill both. Subqueries resolve the group-firm label (code, a space,
        // then description or title) and the two group names. A NULL UCHESAP reads as 1.
        DataTable dt = SpHelper.SorguTablo(@"SELECT TOP (@LIMIT) h.HESAPID, ISNULL(h.KODU,'') AS KODU,
                      CASE WHEN LTRIM(RTRIM(ISNULL(h.UNVANI,'')))='' THEN ISNULL(h.ACIKLAMA,'') ELSE h.UNVANI END AS UNVANI,
                      ISNULL(h.ACIKLAMA,'') AS ACIKLAMA_HAM, ISNULL(h.UNVANI,'') AS UNVANI_HAM,
                      ISNULL(h.HESAPTIPID,0) AS HESAPTIPID, ISNULL(h.GSM,'') AS GSM,
                      ISNULL(h.VD,'') AS VD, ISNULL(h.VDNO,'') AS VDNO, ISNULL(h.ADRES1,'') AS ADRES1,
                      ISNULL(h.ADRES2,'') AS ADRES2, ISNULL(h.EMAIL,'') AS EMAIL,
                      ISNULL(h.YETKILI,'') AS YETKILI, LTRIM(RTRIM(ISNULL(h.DOVIZ,'TL'))) AS DOVIZ,
                      ISNULL(h.AKTIF,1) AS AKTIF, ISNULL(h.GSFIYAT,0) AS GSFIYAT,
                      ISNULL(h.PKODU,'') AS PKODU, ISNULL(h.SEHIR,'') AS SEHIR, ISNULL(h.ILCE,'') AS ILCE,
                      h.VADEGUN, ISNULL(h.OZELKOD1,'') AS OZELKOD1, ISNULL(h.OZELKOD2,'') AS OZELKOD2,
                      ISNULL(h.RISKLIMITI,0) AS RISKLIMITI, ISNULL(h.WEBUSER,'') AS WEBUSER,
                      ISNULL(h.WEBPASS,'') AS WEBPASS, ISNULL(h.TCKIMLIKNO,'') AS TCKIMLIKNO, ISNULL(h.TAPDK,'') AS TAPDK,
                      h.GRUPFIRMAHESAPID, h.HESAPGRUPID1, h.HESAPGRUPID2,
                      (SELECT TOP 1 LTRIM(RTRIM(ISNULL(GF.KODU,''))) + ' ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(GF.ACIKLAMA,''))),''), ISNULL(GF.UNVANI,''))
                         FROM MUH_HESAP GF WITH (NOLOCK) WHERE GF.HESAPID=h.GRUPFIRMAHESAPID) AS GRUPFIRMAADI,
                      (SELECT TOP 1 G1.GRUPADI FROM MUH_GRUP G1 WITH (NOLOCK) WHERE G1.GRUPID=h.HESAPGRUPID1) AS HESAPGRUP1ADI,
                      (SELECT TOP 1 G2.GRUPADI FROM MUH_GRUP G2 WITH (NOLOCK) WHERE G2.GRUPID=h.HESAPGRUPID2) AS HESAPGRUP2ADI,
                      ISNULL(h.UCHESAP,1) AS UCHESAP
               FROM MUH_HESAP h WITH (NOLOCK)
               WHERE " + kosul + @"
               ORDER BY " + siralama, param.ToArray());

        // Loaded once for the whole list so each row's TipAd can be resolved without further
        // queries.
        var tipler = HesapTipleri();
        var sonuc = new List<CariSatir>();
        foreach (DataRow r in dt.Rows) sonuc.Add(Oku(r, tipler));
        return sonuc;
    }

    public static CariSatir? Getir(int hesapId)
    {
        Kullanici k = Oturum.Kullanici;
        // Same column set as Listele, plus EFATURAPK only when that column exists in this
        // database. A row outside the user's firm is not found.
        var dt = SpHelper.SorguTablo(@"SELECT TOP 1 HESAPID, ISNULL(KODU,'') AS KODU,
                     CASE WHEN LTRIM(RTRIM(ISNULL(UNVANI,'')))='' THEN ISNULL(ACIKLAMA,'') ELSE UNVANI END AS UNVANI,
                     ISNULL(ACIKLAMA,'') AS ACIKLAMA_HAM, ISNULL(UNVANI,'') AS UNVANI_HAM,
                     ISNULL(HESAPTIPID,0) AS HESAPTIPID, ISNULL(GSM,'') AS GSM,
                     ISNULL(VD,'') AS VD, ISNULL(VDNO,'') AS VDNO, ISNULL(ADRES1,'') AS ADRES1,
                     ISNULL(ADRES2,'') AS ADRES2, ISNULL(EMAIL,'') AS EMAIL,
                     ISNULL(YETKILI,'') AS YETKILI, LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ,
                     ISNULL(AKTIF,1) AS AKTIF, ISNULL(GSFIYAT,0) AS GSFIYAT,
                     ISNULL(PKODU,'') AS PKODU, ISNULL(SEHIR,'') AS SEHIR, ISNULL(ILCE,'') AS ILCE,
                     VADEGUN, ISNULL(OZELKOD1,'') AS OZELKOD1, ISNULL(OZELKOD2,'') AS OZELKOD2,
                     ISNULL(RISKLIMITI,0) AS RISKLIMITI, ISNULL(WEBUSER,'') AS WEBUSER,
                     ISNULL(WEBPASS,'') AS WEBPASS, ISNULL(TCKIMLIKNO,'') AS TCKIMLIKNO, ISNULL(h.TAPDK,'') AS TAPDK,
                     h.GRUPFIRMAHESAPID, h.HESAPGRUPID1, h.HESAPGRUPID2,
                     (SELECT TOP 1 LTRIM(RTRIM(ISNULL(GF.KODU,''))) + ' ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(GF.ACIKLAMA,''))),''), ISNULL(GF.UNVANI,''))
                        FROM MUH_HESAP GF WITH (NOLOCK) WHERE GF.HESAPID=h.GRUPFIRMAHESAPID) AS GRUPFIRMAADI,
                     (SELECT TOP 1 G1.GRUPADI FROM MUH_GRUP G1 WITH (NOLOCK) WHERE G1.GRUPID=h.HESAPGRUPID1) AS HESAPGRUP1ADI,
                     (SELECT TOP 1 G2.GRUPADI FROM MUH_GRUP G2 WITH (NOLOCK) WHERE G2.GRUPID=h.HESAPGRUPID2) AS HESAPGRUP2ADI,
                     " + (EfaturaPkKolonuVar() ? "ISNULL(h.EFATURAPK,'') AS EFATURAPK," : "") + @"
                     ISNULL(UCHESAP,1) AS UCHESAP
              FROM MUH_HESAP h WITH (NOLOCK)
              WHERE h.HESAPID=@HESAPID AND h.FIRMAID=@FIRMAID",
            ("@HESAPID", hesapId), ("@FIRMAID", k.FirmaId));
        // Null when no row matches; otherwise the single row goes through the same mapper as the
        // list.
        return dt.Rows.Count == 0 ? null : Oku(dt.Rows[0], HesapTipleri());
    }

    /// <summary>
    /// Null when the column is absent, DBNull or not positive, so a stored 0 counts as "no link".
    /// For example, GRUPFIRMAHESAPID = 0 gives null.
    /// </summary>
    private static int? IntVeyaNull(DataRow r, string kolon) =>
        r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value && Convert.ToInt32(r[kolon]) > 0
            ? Convert.ToInt32(r[kolon]) : null;

    /// <summary>
    /// Every optional column is guarded with Contains, so the same mapper serves Listele, which has
    /// no EFATURAPK, and Getir. EfaturaPk stays null, not "", when the column is missing, and
    /// EfaturaPkYaz reads that null as "leave the stored PK alone".
    /// </summary>
    private static CariSatir Oku(DataRow r, IReadOnlyList<HesapTip> tipler)
    {
        int tipId = r.Tam("HESAPTIPID", 0);
        return new CariSatir
        {
            HesapId = r.Tam("HESAPID", 0),
            Kodu = r.Str("KODU").Trim(),
            Unvan = r.Str("UNVANI").Trim(),
            Aciklama = r.Table.Columns.Contains("ACIKLAMA_HAM") ? r.Str("ACIKLAMA_HAM").Trim() : "",
            UnvaniHam = r.Table.Columns.Contains("UNVANI_HAM") ? r.Str("UNVANI_HAM").Trim() : "",
            GrupFirmaHesapId = IntVeyaNull(r, "GRUPFIRMAHESAPID"),
            GrupFirmaAdi = r.Table.Columns.Contains("GRUPFIRMAADI") ? r.Str("GRUPFIRMAADI").Trim() : "",
            HesapGrupId1 = IntVeyaNull(r, "HESAPGRUPID1"),
            HesapGrupId2 = IntVeyaNull(r, "HESAPGRUPID2"),
            HesapGrup1Adi = r.Table.Columns.Contains("HESAPGRUP1ADI") ? r.Str("HESAPGRUP1ADI").Trim() : "",
            HesapGrup2Adi = r.Table.Columns.Contains("HESAPGRUP2ADI") ? r.Str("HESAPGRUP2ADI").Trim() : "",
            EfaturaPk = r.Table.Columns.Contains("EFATURAPK") ? r.Str("EFATURAPK").Trim() : null,
            HesapTipId = tipId,
            TipAd = tipler.FirstOrDefault(x => x.Id == tipId)?.Ad ?? (tipId > 0 ? tipId.ToString() : ""),
            Gsm = r.Str("GSM").Trim(),
            Vd = r.Str("VD").Trim(),
            VdNo = Vkn.Temizle(r.Str("VDNO")),
            Adres = r.Str("ADRES1").Trim(),
            Adres2 = r.Str("ADRES2").Trim(),
            Email = r.Str("EMAIL").Trim(),
            Yetkili = r.Str("YETKILI").Trim(),
            Doviz = string.IsNullOrEmpty(r.Str("DOVIZ", "TL").Trim()) ? "TL" : r.Str("DOVIZ", "TL").Trim(),
            Aktif = r.Bool("AKTIF"),
            MaliyetFiyat = r.Bool("GSFIYAT"),
            PostaKod = r.Str("PKODU").Trim(),
            Il = r.Str("SEHIR").Trim(),
            Ilce = r.Str("ILCE").Trim(),
            VadeGun = r["VADEGUN"] == DBNull.Value ? null : r.Tam("VADEGUN"),
            OzelKod1 = r.Str("OZELKOD1").Trim(),
            OzelKod2 = r.Str("OZELKOD2").Trim(),
            RiskLimiti = r.Ondalik("RISKLIMITI", 0),
            WebKullanici = r.Str("WEBUSER").Trim(),
            WebSifre = r.Str("WEBPASS").Trim(),
            TcKimlikNo = r.Str("TCKIMLIKNO").Trim(),
            Tapdk = r.Table.Columns.Contains("TAPDK") ? r.Str("TAPDK").Trim() : "",
            UcHesap = !r.Table.Columns.Contains("UCHESAP") || r.Tam("UCHESAP", 0) != 0
        };
    }

    /// <summary>Yeni hesap için kod — aynı tip ve şubedeki son kodun son parçası bir artırılır, basamak sayısı korunur
    /// (yalnızca SIL=0 hesaplardan). Hiç kod yoksa "tip.0001".</summary>
    public static string YeniKod(int hesapTipId)
    {
        Kullanici k = Oturum.Kullanici;
        // Takes the highest code by string order among non-deleted accounts of the same firm,
        // branch and type. A missing row gives "".
        string son = (SpHelper.Skaler(@"SELECT TOP 1 KODU FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID AND HESAPTIPID=@TIP AND ISNULL(SIL,0)=0
              ORDER BY KODU DESC",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId), ("@TIP", hesapTipId)) as string)?.Trim() ?? "";
        if (son.Length == 0) return $"{hesapTipId}.0001";
        string[] parcalar = son.Split('.');
        string sonParca = parcalar[^1];
        // A last segment that is not a number counts as 0, so "ABC" becomes "001".
        int sayi = int.TryParse(sonParca, out int n) ? n : 0;
        // PadLeft keeps the old width as a minimum only. "120.0041" becomes "120.0042", and
        // "120.99" becomes "120.100".
        parcalar[^1] = (sayi + 1).ToString().PadLeft(sonParca.Length, '0');
        return string.Join('.', parcalar);
    }

    /// <summary>Kaydedilecek açıklama: açıklama doluysa o, değilse unvan.</summary>
    private static string AciklamaYazilacak(CariSatir c) =>
        string.IsNullOrWhiteSpace(c.Aciklama) ? c.Unvan : c.Aciklama.Trim();

    /// <summary>Yeni hesap INSERT'i (CariEkleFonk).</summary>
    public static int Ekle(CariSatir c)
    {
        // Inserts with UCHESAP = 1 and SIL = 0, and SELECT SCOPE_IDENTITY() returns the new id in
        // the same batch. The description falls back to the title through AciklamaYazilacak.
        Kullanici k = Oturum.Kullanici;
        object? sonuc = SpHelper.Skaler(@"INSERT INTO MUH_HESAP
                (FIRMAID, SUBEID, KODU, ACIKLAMA, UNVANI, ADRES1, ADRES2, PKODU, SEHIR, ILCE,
                 EMAIL, YETKILI, VD, VDNO, GSM, DOVIZ, AKTIF, GSFIYAT, VADEGUN, OZELKOD1, OZELKOD2,
                 RISKLIMITI, WEBUSER, WEBPASS, TCKIMLIKNO, TAPDK, UCHESAP, HESAPTIPID,
                 GRUPFIRMAHESAPID, HESAPGRUPID1, HESAPGRUPID2, ADD_DATE, ADD_USERID, SIL)
              VALUES (@FIRMAID, @SUBEID, @KODU, @ACIKLAMA, @UNVAN, @ADRES1, @ADRES2, @PKODU, @SEHIR, @ILCE,
                 @EMAIL, @YETKILI, @VD, @VDNO, @GSM, @DOVIZ, @AKTIF, @GSFIYAT, @VADEGUN, @OZELKOD1, @OZELKOD2,
                 @RISKLIMITI, @WEBUSER, @WEBPASS, @TCKN, @TAPDK, 1, @TIP,
                 @GRUPFIRMA, @HGRUP1, @HGRUP2, GETDATE(), @USERID, 0);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId), ("@KODU", c.Kodu), ("@UNVAN", c.Unvan),
            ("@ACIKLAMA", AciklamaYazilacak(c)),
            ("@GRUPFIRMA", c.GrupFirmaHesapId), ("@HGRUP1", c.HesapGrupId1),
            ("@HGRUP2", c.HesapGrupId2),
            ("@ADRES1", c.Adres), ("@ADRES2", c.Adres2), ("@PKODU", c.PostaKod), ("@SEHIR", c.Il), ("@ILCE", c.Ilce),
            ("@EMAIL", c.Email), ("@YETKILI", c.Yetkili), ("@VD", c.Vd), ("@VDNO", Vkn.Temizle(c.VdNo)),
            ("@GSM", c.Gsm), ("@DOVIZ", string.IsNullOrWhiteSpace(c.Doviz) ? "TL" : c.Doviz.Trim()),
            ("@AKTIF", c.Aktif ? 1 : 0), ("@GSFIYAT", c.MaliyetFiyat ? 1 : 0),
            ("@VADEGUN", c.VadeGun),
            ("@OZELKOD1", c.OzelKod1), ("@OZELKOD2", c.OzelKod2), ("@RISKLIMITI", c.RiskLimiti),
            ("@WEBUSER", c.WebKullanici), ("@WEBPASS", c.WebSifre), ("@TCKN", c.TcKimlikNo),
            ("@TAPDK", c.Tapdk),
            ("@TIP", c.HesapTipId), ("@USERID", k.NovaUserId));
        // No id (null) gives 0, and in that case none of the follow-up steps run.
        int id = sonuc == null ? 0 : Convert.ToInt32(sonuc);
        if (id > 0)
        {
            // Runs only after the insert has succeeded. It may fill c.EfaturaPk with an
            // automatically found value.
            EfaturaPkYaz(id, c);
            LogServis.Ekle("MUH_HESAP", id, "Cari Kaydedildi \\ " + c.Kodu + " — " + c.Unvan);
            // Recomputes the new account and each existing dotted ancestor; no old code applies to
            // a new account. A parent that has just gained its first child becomes 0 here.
            UcHesapZinciriniDuzelt(id, c.Kodu, null);
        }
        return id;
    }

    /// <summary>
    /// Keyed by connection string so a session on another database checks again. Access is locked
    /// because the dictionary is static.
    /// </summary>
    private static readonly Dictionary<string, bool> _pkKolonu = new();

    /// <summary>VT'de MUH_HESAP.EFATURAPK kolonu var mı (bağlantı dizesi başına cache).</summary>
    public static bool EfaturaPkKolonuVar()
    {
        // A null connection string shares the "" key.
        string dize = Oturum.Dize ?? "";
        lock (_pkKolonu)
        {
            // The lock is released before querying, so two threads may both query. Both write the
            // same answer.
            if (_pkKolonu.TryGetValue(dize, out bool var0)) return var0;
        }
        bool var;
        try
        {
            object? v = SpHelper.Skaler("SELECT COL_LENGTH('dbo.MUH_HESAP','EFATURAPK')");
            // COL_LENGTH returns NULL when the column does not exist, which gives false.
            var = !(v == null || v is DBNull);
        }
        catch { var = false; } // kolon yoksa veya tabloya erişim hatası varsa sessiz pas geç
        lock (_pkKolonu) _pkKolonu[dize] = var;
        return var;
    }

    /// <summary>
    /// Account types for which a blank PK is looked up automatically from a valid tax number.
    /// </summary>
    private static readonly int[] PkOtomatikTipler = { 120, 320 };

    /// <summary>Cari kartında girilmiş/otomatik/kullanıcı tarafından silinmiş PK'yi MUH_HESAP.EFATURAPK'a yazar (boş → NULL).</summary>
    private static void EfaturaPkYaz(int hesapId, CariSatir c)
    {
        try
        {
            if (!EfaturaPkKolonuVar()) return;
            // The PK typed on the card wins. A null card value turns into "" for the checks that
            // follow.
            string pk = (c.EfaturaPk ?? "").Trim();
            string vkn = Vkn.Temizle(c.VdNo);
            // The lookup runs only when the PK is blank, the type is in PkOtomatikTipler, and the
            // cleaned VKN is all digits with 10 or 11 characters. For example, "1234567890"
            // qualifies, while "12345A7890" does not.
            if (pk.Length == 0 && PkOtomatikTipler.Contains(c.HesapTipId) && (vkn.Length == 10 || vkn.Length == 11) && vkn.All(char.IsDigit))
                pk = EfaturaFirmaServis.PkOku(vkn).Item2;
            // Null on the card means the PK was never loaded, so the stored value is kept. ""
            // means the user cleared it, and that is written as NULL.
            if (pk.Length == 0 && c.EfaturaPk == null) return;                // PK'siz hesaba dokunma
            SpHelper.SorguCalistir(
                "UPDATE MUH_HESAP SET EFATURAPK=@PK WHERE HESAPID=@ID AND FIRMAID=@F",
                ("@PK", pk.Length > 0 ? pk : null), ("@ID", hesapId), ("@F", Oturum.Kullanici.FirmaId));
            // Writes the stored value back into the card so the caller sees an automatically found
            // PK, or "" after a clear.
            c.EfaturaPk = pk;
        }
        catch { }                                                              // kayıt zaten yapıldı; PK yazımı best-effort
    }

    /// <summary>
    /// Updates the account itself, every account whose code is a dotted prefix of the new code,
    /// and, when the code changed, every prefix of the old code, which may have lost its last
    /// child. For example, renaming 120.01.005 to 320.01.005 touches the account, 320.01, 320,
    /// 120.01 and 120, wherever those codes exist.
    /// </summary>
    private static void UcHesapZinciriniDuzelt(int hesapId, string yeniKod, string? eskiKod)
    {
        try
        {
            SpHelper.SorguCalistir("UPDATE H SET UCHESAP = " + UcHesapIfade + @"
                   FROM MUH_HESAP H
                   WHERE H.FIRMAID = @F AND ISNULL(H.KODU,'') <> ''
                     AND (H.HESAPID = @ID OR @YENI LIKE H.KODU + '.%' OR (@ESKI <> '' AND @ESKI LIKE H.KODU + '.%'))",
                ("@F", Oturum.Kullanici.FirmaId), ("@ID", hesapId), ("@YENI", (yeniKod ?? "").Trim()), ("@ESKI", (eskiKod ?? "").Trim()));
        }
        catch { } // kayıt zaten yapıldı; uç hesap bayrağı yazılamadıysa ana işi bozmasın
    }

    /// <summary>Uç Hesaplar Düzenlensin kuralıyla firmadaki TÜM hesapların UCHESAP bayrağını yeniden yazar.</summary>
    public static (int DegisenAdet, int AnaHesap) UcHesaplariDuzenle()
    {
        Kullanici k = Oturum.Kullanici;
        // Rewrites only rows whose stored flag differs from the computed one; NULL is compared as
        // -1, so it is always rewritten. @@ROWCOUNT must be read right after the UPDATE to count
        // those changes. The main-account count covers only non-deleted rows, but the update
        // itself ignores SIL.
        var dt = SpHelper.SorguTablo("UPDATE H SET UCHESAP = " + UcHesapIfade + @"
               FROM MUH_HESAP H
               WHERE H.FIRMAID = @F AND ISNULL(H.KODU,'') <> ''
                 AND ISNULL(H.UCHESAP, -1) <> " + UcHesapIfade + @";
               SELECT @@ROWCOUNT AS DEGISEN,
                      (SELECT COUNT(*) FROM MUH_HESAP WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND UCHESAP=0) AS ANA;",
            ("@F", k.FirmaId));
        // An empty result reports 0 changed and 0 main accounts.
        int degisen = dt.Rows.Count > 0 ? dt.Rows[0].Tam("DEGISEN", 0) : 0;
        int ana = dt.Rows.Count > 0 ? dt.Rows[0].Tam("ANA", 0) : 0;
        // A log entry is written even when nothing changed.
        LogServis.Yaz("MUH_HESAP", "DUZELT", $"Uç Hesaplar Düzenlendi \\ {degisen} hesap değişti \\ {ana} ana hesap");
        return (degisen, ana);
    }

    /// <summary>
    /// The only column names that AlanlariGuncelle ever places into SQL. Contains compares them
    /// case-sensitively, so a key such as "aciklama" is skipped.
    /// </summary>
    public static readonly string[] ExcelGuncellenebilirKolonlar = { "ACIKLAMA", "UNVANI", "ADRES1", "SEHIR", "ILCE", "VD", "VDNO", "GSM", "EMAIL" };

    /// <summary>Excel dosyasından gelen alan haritasını HESAPID hedefinde günceller. Yalnız izin verilen ve dolu
    /// alanlar yazılır; değeri zaten aynı olan kayıt güncellenmez.</summary>
    public static bool AlanlariGuncelle(int hesapId, IReadOnlyDictionary<string, string> alanlar)
    {
        Kullanici k = Oturum.Kullanici;
        var sutunlar = new List<string>();
        var kosullar = new List<string>();
        var param = new List<(string Ad, object Deger)>
        {
            ("@ID", hesapId), ("@F", k.FirmaId), ("@U", k.NovaUserId)
        };
        int sira = 0;
        // Each accepted field gets the next placeholder, @P0, @P1 and so on, and its value is
        // trimmed.
        foreach ((string alan, string ad) in alanlar)
        {
            if (!ExcelGuncellenebilirKolonlar.Contains(alan)) continue;
            // Blank cells are skipped, so an import can never clear a stored value.
            if (string.IsNullOrWhiteSpace(ad)) continue;
            string p = "@P" + sira++;
            sutunlar.Add($"{alan}={p}");
            // The conditions are ORed in the WHERE clause, so the row is updated only if at least
            // one value differs. NULL compares as "", and once any field differs, all listed
            // fields are rewritten.
            kosullar.Add($"ISNULL({alan},'')<>{p}");
            param.Add((p, ad.Trim()));
        }
        // Nothing usable to write gives false, and no query is run.
        if (sutunlar.Count == 0) return false;

        // The snapshot is taken before the UPDATE so DuzeltLogla can compare against it. A change
        // is logged only when a row was actually updated.
        LogIzleme log = LogServis.Izle("MUH_HESAP", "HESAPID", hesapId);

        int sonuc = SpHelper.SorguCalistir($@"UPDATE MUH_HESAP SET {string.Join(", ", sutunlar)}, EDIT_DATE=GETDATE(), EDIT_USERID=@U
               WHERE HESAPID=@ID AND FIRMAID=@F AND ({string.Join(" OR ", kosullar)})",
            param.ToArray());
        if (sonuc > 0) log.DuzeltLogla("Excel'den güncellendi");
        return sonuc > 0;
    }

    public static void Guncelle(CariSatir c)
    {
        Kullanici k = Oturum.Kullanici;
        // The old code must be read before the UPDATE, because the chain fix needs it afterwards.
        // An unknown id gives "".
        string eskiKod = SpHelper.Skaler("SELECT ISNULL(KODU,'') FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@ID AND FIRMAID=@F",
            ("@ID", c.HesapId), ("@F", k.FirmaId)) as string ?? "";
        // The log snapshot is taken before the UPDATE and logged after it, so the steps must keep
        // this order.
        LogIzleme log = LogServis.Izle("MUH_HESAP", "HESAPID", c.HesapId);
        // Rewrites every card field, but leaves UCHESAP, SIL and the add fields as they are. The
        // description falls back to the title.
        SpHelper.SorguCalistir(@"UPDATE MUH_HESAP SET
                KODU=@KODU, ACIKLAMA=@ACIKLAMA, UNVANI=@UNVAN,
                ADRES1=@ADRES1, ADRES2=@ADRES2, PKODU=@PKODU, SEHIR=@SEHIR, ILCE=@ILCE,
                EMAIL=@EMAIL, YETKILI=@YETKILI,
                VD=@VD, VDNO=@VDNO, GSM=@GSM, DOVIZ=@DOVIZ, AKTIF=@AKTIF, GSFIYAT=@GSFIYAT,
                VADEGUN=@VADEGUN, OZELKOD1=@OZELKOD1, OZELKOD2=@OZELKOD2, RISKLIMITI=@RISKLIMITI,
                WEBUSER=@WEBUSER, WEBPASS=@WEBPASS, TCKIMLIKNO=@TCKN, TAPDK=@TAPDK,
                HESAPTIPID=@TIP,
                GRUPFIRMAHESAPID=@GRUPFIRMA, HESAPGRUPID1=@HGRUP1, HESAPGRUPID2=@HGRUP2,
                EDIT_DATE=GETDATE(), EDIT_USERID=@USERID
              WHERE HESAPID=@HESAPID AND FIRMAID=@FIRMAID",
            ("@KODU", c.Kodu), ("@UNVAN", c.Unvan), ("@ACIKLAMA", AciklamaYazilacak(c)),
            ("@GRUPFIRMA", c.GrupFirmaHesapId), ("@HGRUP1", c.HesapGrupId1),
            ("@HGRUP2", c.HesapGrupId2),
            ("@ADRES1", c.Adres), ("@ADRES2", c.Adres2), ("@PKODU", c.PostaKod), ("@SEHIR", c.Il), ("@ILCE", c.Ilce),
            ("@EMAIL", c.Email), ("@YETKILI", c.Yetkili), ("@VD", c.Vd), ("@VDNO", Vkn.Temizle(c.VdNo)),
            ("@GSM", c.Gsm), ("@DOVIZ", string.IsNullOrWhiteSpace(c.Doviz) ? "TL" : c.Doviz.Trim()),
            ("@AKTIF", c.Aktif ? 1 : 0), ("@GSFIYAT", c.MaliyetFiyat ? 1 : 0),
            ("@VADEGUN", c.VadeGun),
            ("@OZELKOD1", c.OzelKod1), ("@OZELKOD2", c.OzelKod2), ("@RISKLIMITI", c.RiskLimiti),
            ("@WEBUSER", c.WebKullanici), ("@WEBPASS", c.WebSifre), ("@TCKN", c.TcKimlikNo),
            ("@TAPDK", c.Tapdk),
            ("@TIP", c.HesapTipId),
            ("@USERID", k.NovaUserId), ("@HESAPID", c.HesapId), ("@FIRMAID", k.FirmaId));
        EfaturaPkYaz(c.HesapId, c);
        log.DuzeltLogla();
        // The old code is passed only when the trimmed code changed, so the prefixes of the old
        // code are recomputed only after a rename.
        UcHesapZinciriniDuzelt(c.HesapId, c.Kodu, eskiKod.Trim() != c.Kodu.Trim() ? eskiKod : null);
    }

    /// <summary>Seçili hesapların yalnız dolu bırakılan alanlarını toplu günceller.</summary>
    public sealed class TopluGuncelleme
    {
        /// <summary>
        /// In every field of TopluGuncelleme, null means "leave this column unchanged".
        /// </summary>
        public int? HesapTipId;
        public int? VadeGun;
        /// <summary>
        /// When true, VADEGUN is set to NULL and any VadeGun value is ignored.
        /// </summary>
        public bool VadeGunBosalt;
        /// <summary>
        /// An empty or blank value is written as "TL", not skipped.
        /// </summary>
        public string? Doviz;
        public decimal? RiskLimiti;
        /// <summary>
        /// "" is not null, so it clears the special code to an empty value.
        /// </summary>
        public string? OzelKod1;
        public string? OzelKod2;
        public bool? Aktif;
        public bool? MaliyetFiyat;

        /// <summary>
        /// True when TopluGuncelle would build no SET column. It mirrors the checks made there.
        /// </summary>
        public bool BosMu => HesapTipId == null && VadeGun == null && !VadeGunBosalt && Doviz == null && RiskLimiti == null
                           && OzelKod1 == null && OzelKod2 == null && Aktif == null && MaliyetFiyat == null;
    }

    /// <summary>
    /// Builds one SET clause from the requested fields, then runs it once per id, each with its own
    /// log snapshot. Returns the total number of affected rows.
    /// </summary>
    public static int TopluGuncelle(IReadOnlyList<int> hesapIdler, TopluGuncelleme g, IProgress<int>? ilerleme = null)
    {
        Kullanici k = Oturum.Kullanici;
        var sutunlar = new List<string>();
        var param = new List<(string, object)>();

        if (g.HesapTipId is int tipId) { sutunlar.Add("HESAPTIPID=@TIP"); param.Add(("@TIP", tipId)); }
        // VadeGunBosalt takes precedence over a value in VadeGun.
        if (g.VadeGunBosalt) sutunlar.Add("VADEGUN=NULL");
        else if (g.VadeGun is int v) { sutunlar.Add("VADEGUN=@VADE"); param.Add(("@VADE", v)); }
        if (g.Doviz is string dv) { sutunlar.Add("DOVIZ=@DOVIZ"); param.Add(("@DOVIZ", string.IsNullOrWhiteSpace(dv) ? "TL" : dv.Trim())); }
        if (g.RiskLimiti is decimal risk) { sutunlar.Add("RISKLIMITI=@RISK"); param.Add(("@RISK", risk)); }
        if (g.OzelKod1 != null) { sutunlar.Add("OZELKOD1=@OK1"); param.Add(("@OK1", g.OzelKod1.Trim())); }
        if (g.OzelKod2 != null) { sutunlar.Add("OZELKOD2=@OK2"); param.Add(("@OK2", g.OzelKod2.Trim())); }
        if (g.Aktif is bool akt) { sutunlar.Add("AKTIF=@AKTIF"); param.Add(("@AKTIF", akt ? 1 : 0)); }
        if (g.MaliyetFiyat is bool gfy) { sutunlar.Add("GSFIYAT=@GSFIYAT"); param.Add(("@GSFIYAT", gfy ? 1 : 0)); }
        // Nothing to set returns 0 with no query, before the edit stamps are added.
        if (sutunlar.Count == 0) return 0;

        sutunlar.Add("EDIT_DATE=GETDATE()");
        sutunlar.Add("EDIT_USERID=@USERID");
        param.Add(("@USERID", k.NovaUserId));
        param.Add(("@FIRMAID", k.FirmaId));

        string sql = "UPDATE MUH_HESAP SET " + string.Join(", ", sutunlar)
                   + " WHERE HESAPID=@HESAPID AND FIRMAID=@FIRMAID";
        int toplam = 0;
        foreach (int hesapId in hesapIdler)
        {
            LogIzleme log = LogServis.Izle("MUH_HESAP", "HESAPID", hesapId);
            // A fresh copy of the shared parameters is made for each id, so @HESAPID is never
            // added twice.
            var p = new List<(string, object)>(param) { ("@HESAPID", hesapId) };
            toplam += SpHelper.SorguCalistir(sql, p.ToArray());
            log.DuzeltLogla();
            // Reports the running row total, not an index. Three ids that each update one row
            // report 1, 2 and 3.
            ilerleme?.Report(toplam);
        }
        return toplam;
    }

    public static void Sil(int hesapId)
    {
        Kullanici k = Oturum.Kullanici;
        // Soft delete: SIL = -2 is what Listele's Silinen filter catches. The X prefix frees the
        // code and stops it matching as a child in prefix checks.
        SpHelper.SorguCalistir(@"UPDATE MUH_HESAP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@USERID, KODU='X'+KODU
              WHERE HESAPID=@HESAPID AND FIRMAID=@FIRMAID",
            ("@USERID", k.NovaUserId), ("@HESAPID", hesapId), ("@FIRMAID", k.FirmaId));
        LogServis.Sil("MUH_HESAP", hesapId, "Kayıt Silindi");
    }

    /// <summary>Silinen cariyi geri al (SIL=0, X kod öneki kaldırılır).</summary>
    public static void GeriAl(int hesapId)
    {
        Kullanici k = Oturum.Kullanici;
        // Acts only on rows with SIL = -2, setting SIL back to 0 and removing a single leading X
        // when the code is longer than one character. For example, "X120.001" becomes "120.001".
        SpHelper.SorguCalistir(@"UPDATE MUH_HESAP SET SIL=0,
                     KODU=CASE WHEN LEFT(KODU,1)='X' AND LEN(KODU)>1 THEN SUBSTRING(KODU,2,LEN(KODU)) ELSE KODU END
              WHERE HESAPID=@HESAPID AND FIRMAID=@FIRMAID AND ISNULL(SIL,0)=-2",
            ("@HESAPID", hesapId), ("@FIRMAID", k.FirmaId));
        // This log line is written whether or not a row matched.
        LogServis.Ekle("MUH_HESAP", hesapId, "Cari geri alındı (SIL=0, X kod öneki kaldırıldı)");
    }

    /// <summary>Hesabın açık bakiyesi (borç − alacak) ve unvanı (silme öncesi uyarı için).</summary>
    public static (string Unvan, decimal Bakiye) AdVeBakiye(int hesapId)
    {
        Kullanici k = Oturum.Kullanici;
        object? unvan = SpHelper.Skaler(@"SELECT ISNULL(NULLIF(UNVANI,''), ISNULL(ACIKLAMA,'')) FROM MUH_HESAP WITH (NOLOCK)
              WHERE HESAPID=@H AND FIRMAID=@F", ("@H", hesapId), ("@F", k.FirmaId));
        // An account that is not found returns an empty name and zero, without calling the
        // procedure.
        if (unvan == null) return ("", 0m);
        // Sums TBORC minus TALACAK from 2000-01-01 to today over all returned rows, so a positive
        // result is a net debit.
        var dt = SpHelper.SpTablo("MOBIL_HESAPBAKIYE_TEK", ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)), ("@TARIH2", DateTime.Today), ("@HESAPID", hesapId));
        decimal bakiye = 0m;
        foreach (DataRow r in dt.Rows)
            bakiye += r.Ondalik("TBORC") - r.Ondalik("TALACAK");
        return (Convert.ToString(unvan)!.Trim(), bakiye);
    }

    /// <summary>Muhasebe fişi/hareket yazımı için ana hesap güvenlik kapısı: ana hesap varsa istisna atar.</summary>
    public static void UcHesapZorunlu(IEnumerable<int?> hesapIdler)
    {
        // Nulls and ids of zero or below are dropped, and duplicates removed. If nothing is left,
        // the check passes.
        var idler = hesapIdler.Where(x => x.HasValue && x.Value > 0).Select(x => x!.Value).Distinct().ToList();
        if (idler.Count == 0) return;
        // Selects only accounts flagged as main (UCHESAP 0); NULL counts as 1, a leaf. Deleted
        // accounts are not excluded. The ints are joined straight into the IN list.
        var dt = SpHelper.SorguTablo(@"SELECT LTRIM(RTRIM(ISNULL(KODU,''))) KODU, ISNULL(NULLIF(LTRIM(RTRIM(ACIKLAMA)),''), ISNULL(UNVANI,'')) ADI
               FROM MUH_HESAP WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(UCHESAP,1)=0 AND HESAPID IN (" + string.Join(',', idler) + @")
               ORDER BY KODU", ("@F", Oturum.Kullanici.FirmaId));
        if (dt.Rows.Count == 0) return;
        var detay = dt.Rows.Cast<DataRow>().Select(r => "  • " + r.Str("KODU") + " " + r.Str("ADI").Trim());
        // One message lists every offending account by code and name, so one call reports all of
        // them at once.
        throw new InvalidOperationException("Ana hesaba muhasebe fişi işlenemez — bu hesapların altındaki bir alt (uç) hesabı seçin:\n" + string.Join("\n", detay));
    }

    /// <summary>Hesabın belirli bir tarihe kadar birikimli bakiyesi (2000-01-01'den itibaren).
    /// Hesap bulunamazsa veya kasa/banka hesabıysa null.</summary>
    public static decimal? BakiyeTarihli(int hesapId, DateTime tarih)
    {
        Kullanici k = Oturum.Kullanici;
        object? tip = SpHelper.Skaler("SELECT ISNULL(HESAPTIPID,0) FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@H AND FIRMAID=@F",
            ("@H", hesapId), ("@F", k.FirmaId));
        // The type is read first. A missing row, or type 100 or 102, returns null before the
        // procedure is called.
        if (tip == null || Convert.ToInt32(tip) is 100 or 102) return null;
        // The end date uses only the date part of tarih. Rows are summed as TBORC minus TALACAK
        // from 2000-01-01.
        var dt = SpHelper.SpTablo("MOBIL_HESAPBAKIYE_TEK", ("@FIRMAID", k.FirmaId),
            ("@TARIH1", new DateTime(2000, 1, 1)), ("@TARIH2", tarih.Date), ("@HESAPID", hesapId));
        decimal bakiye = 0m;
        foreach (DataRow r in dt.Rows)
            bakiye += r.Ondalik("TBORC") - r.Ondalik("TALACAK");
        return bakiye;
    }

    /// <summary>Listedeki hesapların borç/alacak/bakiye alanlarını bugüne kadarki hareketlerle doldurur.</summary>
    public static void BakiyeDoldur(IReadOnlyCollection<CariSatir> liste)
    {
        // Ids of zero or below are ignored. An empty list returns at once, and the rows keep their
        // old totals.
        var idler = liste.Select(c => c.HesapId).Where(x => x > 0).Distinct().ToList();
        if (idler.Count == 0) return;
        var k = Oturum.Kullanici;
        // Direct totals for every account of the firm up to today, keyed by HESAPID.
        DataTable bs = SpHelper.SpTablo("MOBIL_HESAPBAKIYE_YENI", ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)), ("@TARIH2", DateTime.Today));
        var direkt = new Dictionary<int, (decimal B, decimal A)>();
        foreach (DataRow r in bs.Rows)
            direkt[r.Tam("HESAPID", 0)] = (r.Ondalik("TBORC"), r.Ondalik("TALACAK"));
        // Üst-alt birikimi: üst hesabın alanına tüm alt hesapların hareketleri eklenir.
        DataTable by = SpHelper.SorguTablo(@"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU FROM MUH_HESAP WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0", ("@F", k.FirmaId));
        var kodById = new Dictionary<int, string>();
        var tumKodlar = new HashSet<string>();
        // Code lookup over non-deleted accounts only. tumKodlar limits the roll-up to codes that
        // really exist.
        foreach (DataRow r in by.Rows) { string kd = r.Str("KODU"); kodById[r.Tam("HESAPID", 0)] = kd; tumKodlar.Add(kd); }
        var toplu = new Dictionary<string, (decimal B, decimal A)>();
        // Adds each account's direct totals to its own code and to every existing prefix. For
        // example, 120.01.005 with debit 100 adds 100 to "120.01.005", "120.01" and "120".
        foreach ((int hid, (decimal b, decimal a_)) in direkt)
        {
            // Accounts without a known code, such as deleted ones, or with an empty code are not
            // rolled up.
            if (!kodById.TryGetValue(hid, out string? kod) || kod.Length == 0) continue;
            // Cuts at the last dot until no dot remains or the dot is at position 0. "120.01.005"
            // gives "120.01", then "120", then stops.
            for (string? p = kod; p != null; p = p.LastIndexOf('.') is var n && n > 0 ? p[..n] : null)
                if (tumKodlar.Contains(p)) toplu[p] = toplu.TryGetValue(p, out var t) ? (t.B + b, t.A + a_) : (b, a_);
        }
        foreach (CariSatir c in liste)
        {
            decimal bor, ala;
            // The rolled-up total by code comes first. If that is missing, the account's own
            // direct total is used, and otherwise zero.
            if (toplu.TryGetValue(c.Kodu.Trim(), out var x))
                (bor, ala) = x;
            else if (direkt.TryGetValue(c.HesapId, out var y))
                (bor, ala) = y;
            else
                (bor, ala) = (0m, 0m);
            c.TopBorc = bor;
            c.TopAlacak = ala;
            c.Bakiye = bor - ala;
        }
    }

    // ---- Grup Hesaplama ----------------------------------------------------------------
    public sealed record GrupHesap(int HesapId, string Kodu, string Ad);

    /// <summary>Seçili hesabın grup ağacı. Kök = GRUPFIRMAHESAPID dolu ise o, değilse kendisi;
    /// kök ve GRUPFIRMAHESAPID=kök olanlar döner, kök en başta.</summary>
    public static List<GrupHesap> GrupHesaplari(int hesapId)
    {
        Kullanici k = Oturum.Kullanici;
        // The root is the linked group firm when it is non-zero, or else the account itself. Only
        // the root and accounts pointing directly at it are returned, root first and then by code.
        // An unknown id leaves @K NULL, which matches nothing, so the list is empty. A deleted
        // root is left out.
        var dt = SpHelper.SorguTablo(@"DECLARE @K INT = (SELECT TOP 1 ISNULL(NULLIF(GRUPFIRMAHESAPID,0), HESAPID)
                               FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@H AND FIRMAID=@F);
              SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(ACIKLAMA,''))),''), ISNULL(UNVANI,'')) AD
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND (HESAPID=@K OR GRUPFIRMAHESAPID=@K)
              ORDER BY CASE WHEN HESAPID=@K THEN 0 ELSE 1 END, KODU",
            ("@H", hesapId), ("@F", k.FirmaId));
        return dt.Rows.Cast<DataRow>()
            .Select(r => new GrupHesap(r.Tam("HESAPID", 0), r.Str("KODU"), r.Str("AD").Trim()))
            .ToList();
    }

    /// <summary>Grup hesaplarının ekstrelerini tek tabloda birleştirir. Her satıra ait olduğu grup hesabının adı ve
    /// HESAPID'si yazılır; satırlar tarih, devir önce, hesap sırası ve ekstre sırasına göre dizilir, bakiye yeniden yürütülür.</summary>
    public static DataTable GrupEkstre(IReadOnlyList<GrupHesap> hesaplar, DateTime tarih1, DateTime tarih2, int subeId = 0, bool devirli = true)
    {
        // Each account's statement is built by Ekstre with its own running balance and extra
        // columns. The merged table takes its schema from the first one.
        DataTable? birlesik = null;
        var satirlar = new List<(DateTime Tar, bool Devir, int HIdx, int Fs, DataRow R)>();
        for (int gi = 0; gi < hesaplar.Count; gi++)
        {
            GrupHesap h = hesaplar[gi];
            // Each call returns a new table with its own BAKIYE, quantity and counterpart columns;
            // BAKIYE is recomputed after merging.
            DataTable dt = Ekstre(h.HesapId, tarih1, tarih2, subeId, devirli);
            if (!dt.Columns.Contains(GrupHesapAdiKolon)) dt.Columns.Add(GrupHesapAdiKolon, typeof(string));
            if (!dt.Columns.Contains(GrupHesapIdKolon)) dt.Columns.Add(GrupHesapIdKolon, typeof(int));
            if (birlesik == null)
            {
                birlesik = dt.Clone();
                // The clone's columns are made writable and non-incrementing so values can be
                // copied into new rows unchanged.
                foreach (DataColumn c in birlesik.Columns) { c.ReadOnly = false; c.AutoIncrement = false; }
            }
            string ad = h.Ad.Length > 0 ? h.Ad : h.Kodu;
            int fs = 0;
            foreach (DataRow r in dt.Rows)
            {
                r[GrupHesapAdiKolon] = ad;
                r[GrupHesapIdKolon] = h.HesapId;
                // A missing or non-date TARIH sorts as DateTime.MinValue, so such rows come first.
                DateTime tar = dt.Columns.Contains("TARIH") && r["TARIH"] is DateTime dtimi ? dtimi : DateTime.MinValue;
                bool devir = dt.Columns.Contains("BELGENO") && string.Equals(Convert.ToString(r["BELGENO"])?.Trim(), "DEVIR", StringComparison.OrdinalIgnoreCase);
                // The per-account counter fs keeps each statement's own row order as the last sort
                // key.
                satirlar.Add((tar.Date, devir, gi, fs++, r));
            }
        }
        // An empty account list gives an empty table with no columns.
        birlesik ??= new DataTable();
        // Sorts by date; within a date, DEVIR rows come first, then accounts in list order, then
        // their original order.
        foreach (var s in satirlar
            .OrderBy(x => x.Tar).ThenByDescending(x => x.Devir).ThenBy(x => x.HIdx).ThenBy(x => x.Fs))
        {
            DataRow n = birlesik.NewRow();
            foreach (DataColumn c in birlesik.Columns)
                if (s.R.Table.Columns.Contains(c.ColumnName)) n[c.ColumnName] = s.R[c.ColumnName];
            birlesik.Rows.Add(n);
        }
        // Bakiye birleşik sıranın üstünden yürütülür.
        if (birlesik.Columns.Contains("BAKIYE") && birlesik.Columns.Contains("BORC") && birlesik.Columns.Contains("ALACAK"))
        {
            decimal b = 0;
            foreach (DataRow r in birlesik.Rows)
            {
                decimal bor = r["BORC"] == DBNull.Value ? 0 : Convert.ToDecimal(r["BORC"]);
                decimal ala = r["ALACAK"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ALACAK"]);
                b += bor - ala;
                r["BAKIYE"] = b;
            }
        }
        return birlesik;
    }

    /// <summary>Hesap ekstresi (MOBIL_HESAPHAREKET) — yürüyen bakiye, işlem miktar/birim ve karşı hesap sütunlarıyla.</summary>
    public static DataTable Ekstre(int hesapId, DateTime tarih1, DateTime tarih2, int subeId = 0, bool devirli = true)
    {
        Kullanici k = Oturum.Kullanici;
        // Dates are sent as yyyy-MM-dd strings. @PARAMETRE passes a SUBEID condition only when a
        // positive branch id is given, and otherwise an empty string.
        DataTable dt = SpHelper.SpTablo("MOBIL_HESAPHAREKET",
            ("@DEVIRLI", devirli ? 1 : 0), ("@DONEMBASI", "2000-01-01"),
            ("@TARIH", tarih1.ToString("yyyy-MM-dd")), ("@TARIH2", tarih2.ToString("yyyy-MM-dd")),
            ("@FIRMAID", k.FirmaId.ToString()), ("@HESAPID", hesapId.ToString()),
            ("@PARAMETRE", subeId > 0 ? $" AND SUBEID={subeId}" : ""));
        // The running balance starts at 0 and follows the procedure's row order, so a DEVIR row,
        // when included, sets the opening amount. The procedure's result must include BORC and
        // ALACAK.
        DataColumn bakiyeKolon = dt.Columns.Add("BAKIYE", typeof(decimal));
        decimal bakiye = 0m;
        foreach (DataRow r in dt.Rows)
        {
            decimal bor = r["BORC"] == DBNull.Value ? 0 : Convert.ToDecimal(r["BORC"]);
            decimal ala = r["ALACAK"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ALACAK"]);
            bakiye += bor - ala;
            r[bakiyeKolon] = bakiye;
        }
        // Both helpers add their columns even when there is nothing to fill, so callers can always
        // rely on them.
        MiktarBirimEkle(dt, hesapId);
        KarsiHesapEkle(dt, hesapId);
        return dt;
    }

    /// <summary>Her fiş satırına fişteki diğer hesapların adlarını yazar (ikiden fazlaysa "+n").</summary>
    private static void KarsiHesapEkle(DataTable t, int hesapId)
    {
        // The column is added before the FISID check, so it exists even when it stays empty.
        DataColumn kolon = t.Columns.Add("KARSIHESAP", typeof(string));
        if (!t.Columns.Contains("FISID")) return;
        var fisIdler = t.Rows.Cast<DataRow>()
            .Where(r => r["FISID"] != DBNull.Value && Convert.ToInt32(r["FISID"]) > 0)
            .Select(r => Convert.ToInt32(r["FISID"]))
            .Distinct().ToList();
        if (fisIdler.Count == 0) return;

        var adlar = new Dictionary<int, List<string>>();
        // Sends the ids in batches of at most 1000 per query.
        foreach (int[] parca in fisIdler.Chunk(1000))
        {
            string liste = string.Join(",", parca);
            // Takes the voucher's header account and its line accounts, joined with UNION,
            // excluding this account. Names come out sorted, so the first two shown are the
            // alphabetically first.
            DataTable dt = SpHelper.SorguTablo($@"SELECT X.FISID, ISNULL(NULLIF(LTRIM(RTRIM(H.ACIKLAMA)),''), ISNULL(H.UNVANI,'')) AS ADI
                   FROM (SELECT FISID, FISHESAPID AS HID FROM MUH_FIS WITH (NOLOCK) WHERE FISID IN ({liste})
                         UNION
                         SELECT FISID, HESAPID AS HID FROM MUH_HESAPISL WITH (NOLOCK) WHERE FISID IN ({liste})) X
                   JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = X.HID
                   WHERE X.HID <> @H
                   ORDER BY X.FISID, ADI", ("@H", hesapId));
            foreach (DataRow r in dt.Rows)
            {
                string ad = r.Str("ADI").Trim();
                if (ad.Length == 0) continue;
                int fisId = r.Tam("FISID", 0);
                if (!adlar.TryGetValue(fisId, out var l))
                    adlar[fisId] = l = new List<string>();
                // Blank names are skipped, and a name that repeats on the same voucher is kept
                // once.
                if (!l.Contains(ad)) l.Add(ad);
            }
        }
        foreach (DataRow r in t.Rows)
        {
            if (r["FISID"] == DBNull.Value) continue;
            int fisId = Convert.ToInt32(r["FISID"]);
            // Up to two names are joined as is. Four names A, B, C and D show as "A, B (+2)".
            if (fisId > 0 && adlar.TryGetValue(fisId, out var l) && l.Count != 0)
                r[kolon] = l.Count <= 2 ? string.Join(", ", l) : $"{l[0]}, {l[1]} (+{l.Count - 2})";
        }
    }

    /// <summary>Fiş satırlarına bu hesabın işlem miktarı, birimi ve birim fiyatını ekler (miktar sıfırdan büyükse).</summary>
    private static void MiktarBirimEkle(DataTable t, int hesapId)
    {
        // The three columns are added first, so they exist even when no voucher id is present.
        DataColumn miktarKolon = t.Columns.Add("ISLEMMIKTAR", typeof(decimal));
        DataColumn birimKolon = t.Columns.Add("ISLEMBIRIM", typeof(string));
        DataColumn fiyatKolon = t.Columns.Add("ISLEMBIRIMFIYAT", typeof(decimal));
        if (!t.Columns.Contains("FISID")) return;
        var fisIdler = t.Rows.Cast<DataRow>()
            .Where(r => r["FISID"] != DBNull.Value && Convert.ToInt32(r["FISID"]) > 0)
            .Select(r => Convert.ToInt32(r["FISID"]))
            .Distinct().ToList();
        if (fisIdler.Count == 0) return;

        // A single query covers all voucher ids; there is no batching here.
        DataTable dt = SpHelper.SorguTablo(@"SELECT FISID, ISNULL(MIKTAR,0) AS MIKTAR, LTRIM(RTRIM(ISNULL(BIRIM,''))) AS BIRIM,
                      ISNULL(BIRIMFIYAT,0) AS BIRIMFIYAT
               FROM MUH_HESAPISL WITH (NOLOCK)
               WHERE HESAPID=@H AND FISID IN (" + string.Join(",", fisIdler) + ")", ("@H", hesapId));
        var islemler = new Dictionary<int, (decimal Miktar, string Birim, decimal Fiyat)>();
        foreach (DataRow r in dt.Rows)
            islemler[r.Tam("FISID", 0)] = (r.Ondalik("MIKTAR"), r.Str("BIRIM"), r.Ondalik("BIRIMFIYAT"));
        foreach (DataRow r in t.Rows)
        {
            if (r["FISID"] == DBNull.Value) continue;
            int fisId = Convert.ToInt32(r["FISID"]);
            // Filled only when the quantity is positive, so money-only lines leave the columns
            // empty.
            if (fisId > 0 && islemler.TryGetValue(fisId, out var x) && x.Miktar > 0)
            {
                r[miktarKolon] = x.Miktar;
                r[birimKolon] = x.Birim;
                r[fiyatKolon] = x.Fiyat;
            }
        }
    }

    /// <summary>Mizan: her hesap için devir, dönem borç/alacak ve bakiye; alt hesap tutarları üst hesaplara da eklenir.</summary>
    public static List<HesapBakiyeSatir> MizanListele(DateTime t1, DateTime t2, int? hesapTipId = null, bool devirli = true)
    {
        Kullanici k = Oturum.Kullanici;
        // Non-deleted accounts, ordered by code. Here a NULL UCHESAP reads as 0, so the output
        // treats it as not being a leaf.
        DataTable hesaplar = SpHelper.SorguTablo(@"SELECT HESAPID, LTRIM(RTRIM(KODU)) AS KODU,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(UNVANI,''))),''), ISNULL(ACIKLAMA,'')) AS UNVAN,
                     ISNULL(HESAPTIPID,0) AS HESAPTIPID, ISNULL(UCHESAP,0) AS UCHESAP
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
              ORDER BY KODU", ("@F", k.FirmaId));
        // The carry-over covers 2000-01-01 to the day before t1. With devirli false, an empty
        // table means every carry-over is 0.
        DataTable devirDt = devirli
            ? SpHelper.SpTablo("MOBIL_HESAPBAKIYE_YENI", ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)), ("@TARIH2", t1.AddDays(-1)))
            : new DataTable();
        DataTable donemDt = SpHelper.SpTablo("MOBIL_HESAPBAKIYE_YENI", ("@FIRMAID", k.FirmaId), ("@TARIH1", t1), ("@TARIH2", t2));

        var devir = new Dictionary<int, decimal>();
        foreach (DataRow r in devirDt.Rows)
            devir[r.Tam("HESAPID", 0)] = r.Ondalik("TBORC") - r.Ondalik("TALACAK");
        var donem = new Dictionary<int, (decimal B, decimal A)>();
        foreach (DataRow r in donemDt.Rows)
            donem[r.Tam("HESAPID", 0)] = (r.Ondalik("TBORC"), r.Ondalik("TALACAK"));

        var kodById = new Dictionary<int, string>();
        var tumKodlar = new HashSet<string>();

        // Adds a value to its own code and to every existing dotted prefix, skipping zero. It
        // reads tumKodlar, so it must only run after the code loop below has filled that set.
        void Ekle(Dictionary<string, decimal> map, string kodu, decimal deger)
        {
            if (deger == 0m) return;
            for (string? p = kodu; p != null; p = p.LastIndexOf('.') is var n && n > 0 ? p[..n] : null)
                if (tumKodlar.Contains(p)) map[p] = map.TryGetValue(p, out decimal v) ? v + deger : deger;
        }

        foreach (DataRow r in hesaplar.Rows)
        {
            string kd = r.Str("KODU");
            kodById[r.Tam("HESAPID", 0)] = kd;
            tumKodlar.Add(kd);
        }

        var devirTop = new Dictionary<string, decimal>();
        var borcTop = new Dictionary<string, decimal>();
        var alacakTop = new Dictionary<string, decimal>();
        // Totals are rolled up for all accounts before the type filter, so a parent's totals
        // include children of other types.
        foreach ((int hid, decimal d) in devir)
            if (kodById.TryGetValue(hid, out string? kod)) Ekle(devirTop, kod, d);
        foreach ((int hid, (decimal B, decimal A) x) in donem)
            if (kodById.TryGetValue(hid, out string? kod))
            {
                Ekle(borcTop, kod, x.B);
                Ekle(alacakTop, kod, x.A);
            }

        // ToDictionary throws if the type list holds a repeated id.
        var tipAdlari = HesapTipleri().ToDictionary(x => x.Id, x => x.Ad);
        var sonuc = new List<HesapBakiyeSatir>();
        foreach (DataRow r in hesaplar.Rows)
        {
            int tipId = r.Tam("HESAPTIPID", 0);
            // The type filter only hides rows from the output; it does not change any totals.
            if (hesapTipId is int istenen && tipId != istenen) continue;
            int hesapId = r.Tam("HESAPID", 0);
            string kodu = r.Str("KODU");
            decimal devirTutar = devirTop.TryGetValue(kodu, out decimal dv) ? dv : 0m;
            decimal borc = borcTop.TryGetValue(kodu, out decimal bv) ? bv : 0m;
            decimal alacak = alacakTop.TryGetValue(kodu, out decimal av) ? av : 0m;
            // Carry-over 50, debit 30 and credit 20 give a balance of 60.
            decimal bakiye = devirTutar + borc - alacak;
            sonuc.Add(new HesapBakiyeSatir(hesapId, kodu, r.Str("UNVAN").Trim(), tipId,
                tipAdlari.TryGetValue(tipId, out string? tipAd) ? tipAd : $"Tip {tipId}",
                devirTutar, borc, alacak, bakiye, r.Tam("UCHESAP", 0) == 1));
        }
        return sonuc;
    }
}
