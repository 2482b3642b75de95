/*
 * Provides list, save, soft-delete and usage-count operations for the sales module's lookup
 * tables: stock groups, cash-register sections, units, colours, sizes, tax-exemption codes,
 * depots, branches, counters and accounting groups. Every query goes through SpHelper with
 * parameters and is scoped to the firm of the logged-in session, so calls only make sense after
 * Oturum.Kullanici is set. List methods share SilKosul to pick active, passive or deleted rows.
 * Save methods trim and validate, then insert when the id is not positive or update otherwise, and
 * record the change through LogServis. Delete methods mark the row with SIL=-2 rather than
 * removing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Stateless aside from the session-backed properties below, so every method can be called in any
/// order. A caller that wants to block a delete should call the matching *Kullanan count first,
/// because none of the *Sil methods check for references themselves.
/// </summary>
public static class TanimServis
{
    /// <summary>
    /// Read from the session on every access rather than cached, so each query uses the firm of
    /// whoever is logged in at the moment of the call. Every WHERE clause and INSERT in this class
    /// filters or stamps FIRMAID with this value.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    /// <summary>
    /// Written to ADD_USERID, EDIT_USERID and DEL_USERID by the save and delete methods, so audit
    /// columns always name the current session user.
    /// </summary>
    private static int UserId => Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// Only GrupKaydet stores this value in SUBEID. The other inserts write 0, or an explicit
    /// branch chosen by the caller in DepoKaydet and SayacKaydet.
    /// </summary>
    private static int SubeId => Oturum.Kullanici.SubeId;

    // ---------------- Stok Grupları ----------------

    internal static string SilKosul(KayitDurum d, string alias = "")
    {
        // With an alias the condition is tied to that table, which the joined queries need. For
        // example alias "SGRUP" gives "SGRUP.SIL", while the default empty alias gives a bare
        // "SIL".
        string s = alias.Length > 0 ? alias + ".SIL" : "SIL";
        // Maps the record state to a SIL filter, treating NULL as 0. Aktif gives "ISNULL(SIL,0)=0"
        // and Pasif gives "=-1". Any other KayitDurum value falls to the last arm, which matches
        // every other SIL value, including the -2 that the *Sil methods write. The result is
        // concatenated into SQL text, but it is built only from this fixed set of strings and the
        // alias.
        return d switch
        {
            KayitDurum.Aktif => "ISNULL(" + s + ",0)=0",
            KayitDurum.Pasif => "ISNULL(" + s + ",0)=-1",
            _ => "ISNULL(" + s + ",0) NOT IN (0,-1)"
        };
    }

    /// <summary>
    /// Returns stock-type groups of the current firm in the requested state, ordered by name. Each
    /// group carries its live stock count and five optional accounting accounts, each as an id plus
    /// a display text.
    /// </summary>
    public static List<StokGrupTanim> Gruplar(KayitDurum durum)
    {
        // MUH_HESAP'ta UNVANI çoğu kayıtta boş (asıl hesap adı ACIKLAMA'da tutulmuş).
        static string Gosterim(DataRow r, string idKolon, string gosterimKolon)
            => r[idKolon] == DBNull.Value ? "" : DrUzanti.Str(r, gosterimKolon).Trim();
        var sonuc = new List<StokGrupTanim>();
        // GRUPTURU NULL counts as 'STOK'. STOKSAYI counts only non-deleted stock rows of the same
        // group and firm. Each of the five MUH_HESAP aliases is a LEFT JOIN, so a group without
        // that account still appears and its account columns come back NULL. POSGRUBU is cast to
        // text and trimmed so numeric and text values read the same.
        var dt = SpHelper.SorguTablo(@"SELECT SGRUPID, ISNULL(GRUPKODU,'') GRUPKODU, ISNULL(GRUPADI,'') GRUPADI,
                      LTRIM(RTRIM(ISNULL(CAST(POSGRUBU AS VARCHAR(20)),''))) POSGRUBU,
                      (SELECT COUNT(*) FROM STOK s WITH (NOLOCK)
                       WHERE s.GRUPID = SGRUP.SGRUPID AND s.FIRMAID = SGRUP.FIRMAID
                         AND ISNULL(s.SIL,0) = 0) STOKSAYI,
                      SGRUP.MUHALISHESAPID, LTRIM(RTRIM(ISNULL(HAL.KODU,''))) + ' — ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(HAL.UNVANI,''))),''), ISNULL(HAL.ACIKLAMA,'')) AS MUHALISHESAPAD,
                      SGRUP.MUHALISIADEHESAPID, LTRIM(RTRIM(ISNULL(HALI.KODU,''))) + ' — ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(HALI.UNVANI,''))),''), ISNULL(HALI.ACIKLAMA,'')) AS MUHALISIADEHESAPAD,
                      SGRUP.MUHSATISHESAPID, LTRIM(RTRIM(ISNULL(HSAT.KODU,''))) + ' — ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(HSAT.UNVANI,''))),''), ISNULL(HSAT.ACIKLAMA,'')) AS MUHSATISHESAPAD,
                      SGRUP.MUHSATISIADEHESAPID, LTRIM(RTRIM(ISNULL(HSATI.KODU,''))) + ' — ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(HSATI.UNVANI,''))),''), ISNULL(HSATI.ACIKLAMA,'')) AS MUHSATISIADEHESAPAD,
                      SGRUP.MUHSARFHESAPID, LTRIM(RTRIM(ISNULL(HSARF.KODU,''))) + ' — ' + ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(HSARF.UNVANI,''))),''), ISNULL(HSARF.ACIKLAMA,'')) AS MUHSARFHESAPAD
               FROM SGRUP WITH (NOLOCK)
               LEFT JOIN MUH_HESAP HAL   WITH (NOLOCK) ON HAL.HESAPID   = SGRUP.MUHALISHESAPID
               LEFT JOIN MUH_HESAP HALI  WITH (NOLOCK) ON HALI.HESAPID  = SGRUP.MUHALISIADEHESAPID
               LEFT JOIN MUH_HESAP HSAT  WITH (NOLOCK) ON HSAT.HESAPID  = SGRUP.MUHSATISHESAPID
               LEFT JOIN MUH_HESAP HSATI WITH (NOLOCK) ON HSATI.HESAPID = SGRUP.MUHSATISIADEHESAPID
               LEFT JOIN MUH_HESAP HSARF WITH (NOLOCK) ON HSARF.HESAPID = SGRUP.MUHSARFHESAPID
               WHERE SGRUP.FIRMAID=@F AND ISNULL(SGRUP.GRUPTURU,'STOK')='STOK' AND " + SilKosul(durum, "SGRUP") + @"
               ORDER BY GRUPADI",
            ("@F", (object)FirmaId));
        // One StokGrupTanim per row. An empty result gives an empty list, not null.
        foreach (DataRow r in dt.Rows)
        {
            // A DBNull account id becomes null, and Gosterim then returns "". Without that check,
            // the SQL concatenation for a missing join yields '' + ' — ' + '', and trimming that
            // would show a lone dash. When an id is present, the text is "KODU — name" with
            // surrounding spaces trimmed.
            sonuc.Add(new StokGrupTanim
            {
                Id = DrUzanti.Tam(r, "SGRUPID"),
                Kodu = DrUzanti.Str(r, "GRUPKODU"),
                Adi = DrUzanti.Str(r, "GRUPADI"),
                PosGrubu = DrUzanti.Str(r, "POSGRUBU").Trim(),
                StokSayi = DrUzanti.Tam(r, "STOKSAYI"),
                MuhAlisHesapId = r["MUHALISHESAPID"] == DBNull.Value ? null : DrUzanti.Tam(r, "MUHALISHESAPID"),
                MuhAlisHesapGosterim = Gosterim(r, "MUHALISHESAPID", "MUHALISHESAPAD"),
                MuhAlisIadeHesapId = r["MUHALISIADEHESAPID"] == DBNull.Value ? null : DrUzanti.Tam(r, "MUHALISIADEHESAPID"),
                MuhAlisIadeHesapGosterim = Gosterim(r, "MUHALISIADEHESAPID", "MUHALISIADEHESAPAD"),
                MuhSatisHesapId = r["MUHSATISHESAPID"] == DBNull.Value ? null : DrUzanti.Tam(r, "MUHSATISHESAPID"),
                MuhSatisHesapGosterim = Gosterim(r, "MUHSATISHESAPID", "MUHSATISHESAPAD"),
                MuhSatisIadeHesapId = r["MUHSATISIADEHESAPID"] == DBNull.Value ? null : DrUzanti.Tam(r, "MUHSATISIADEHESAPID"),
                MuhSatisIadeHesapGosterim = Gosterim(r, "MUHSATISIADEHESAPID", "MUHSATISIADEHESAPAD"),
                MuhSarfHesapId = r["MUHSARFHESAPID"] == DBNull.Value ? null : DrUzanti.Tam(r, "MUHSARFHESAPID"),
                MuhSarfHesapGosterim = Gosterim(r, "MUHSARFHESAPID", "MUHSARFHESAPAD"),
            });
        }
        return sonuc;
    }

    /// <summary>
    /// Inserts a new stock group when id ≤ 0, otherwise updates the given one, and returns the
    /// group's id in both cases. The five account ids are optional, and all five are written on
    /// every save, so omitting one on an update replaces the stored value with the null passed in.
    /// </summary>
    public static int GrupKaydet(int id, string kodu, string adi, string posGrubu,
        int? muhAlisHesapId = null, int? muhAlisIadeHesapId = null, int? muhSatisHesapId = null,
        int? muhSatisIadeHesapId = null, int? muhSarfHesapId = null)
    {
        // Inputs are trimmed before validation and storage, so a name of "  A " is checked and
        // saved as "A". A null adi, kodu or posGrubu fails here with a NullReferenceException
        // before any query runs.
        adi = adi.Trim(); kodu = kodu.Trim(); posGrubu = posGrubu.Trim();
        if (adi.Length == 0) throw new Exception("Grup adı boş olamaz.");
        // Blocks a duplicate name case-insensitively among the firm's non-deleted stock groups,
        // excluding the row being edited. Only rows with SIL 0 or NULL are counted, so a passive
        // (-1) or deleted (-2) group with the same name does not block the save.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM SGRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND SGRUPID<>@ID AND ISNULL(SIL,0)=0
                AND ISNULL(GRUPTURU,'STOK')='STOK' AND UPPER(GRUPADI)=UPPER(@ADI)",
            ("@F", FirmaId), ("@ID", id), ("@ADI", adi))) > 0)
            throw new Exception("“" + adi + "” adında bir grup zaten var.");
        // The sign of id alone selects insert or update. There is no separate "exists" check, so a
        // positive id that matches no row of this firm updates nothing.
        if (id <= 0)
        {
            // The INSERT and SCOPE_IDENTITY run in one batch, so the SELECT returns the identity
            // generated by this insert. GRUPTURU is fixed to 'STOK' and SIL to 0, so a new group
            // is always active.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO SGRUP (FIRMAID, SUBEID, GRUPKODU, GRUPADI, GRUPTURU, POSGRUBU,
                                     MUHALISHESAPID, MUHALISIADEHESAPID, MUHSATISHESAPID,
                                     MUHSATISIADEHESAPID, MUHSARFHESAPID,
                                     SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @ADI, 'STOK', @POS,
                          @MAL, @MALI, @MSAT, @MSATI, @MSARF,
                          0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@KODU", kodu), ("@ADI", adi),
                ("@POS", posGrubu), ("@MAL", muhAlisHesapId), ("@MALI", muhAlisIadeHesapId),
                ("@MSAT", muhSatisHesapId), ("@MSATI", muhSatisIadeHesapId), ("@MSARF", muhSarfHesapId),
                ("@U", UserId)));
            // Logged after the insert so the new id can be recorded with the entry.
            LogServis.Ekle("SGRUP", id, "Stok Grubu Eklendi \\ " + adi);
        }
        else
        {
            // The log tracker is obtained before the UPDATE runs and DuzeltLogla is called after
            // it, so the UPDATE must stay between these two calls.
            var log = LogServis.Izle("SGRUP", "SGRUPID", id);
            // FIRMAID is part of the WHERE clause, so an id belonging to another firm is not
            // changed. ADD_* columns are left untouched and only EDIT_* columns are refreshed.
            SpHelper.SorguCalistir(@"UPDATE SGRUP SET GRUPKODU=@KODU, GRUPADI=@ADI, POSGRUBU=@POS,
                         MUHALISHESAPID=@MAL, MUHALISIADEHESAPID=@MALI, MUHSATISHESAPID=@MSAT,
                         MUHSATISIADEHESAPID=@MSATI, MUHSARFHESAPID=@MSARF,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE SGRUPID=@ID AND FIRMAID=@F",
                ("@KODU", kodu), ("@ADI", adi), ("@POS", posGrubu),
                ("@MAL", muhAlisHesapId), ("@MALI", muhAlisIadeHesapId), ("@MSAT", muhSatisHesapId),
                ("@MSATI", muhSatisIadeHesapId), ("@MSARF", muhSarfHesapId),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        // For inserts this is the new identity; for updates it is the id passed in.
        return id;
    }

    /// <summary>
    /// Soft-deletes a stock group. The name is used only for the log text.
    /// </summary>
    public static void GrupSil(int id, string adi)
    {
        // SIL=-2 removes the row from the Aktif and Pasif lists; it appears only under SilKosul's
        // last arm. The duplicate-name check in GrupKaydet also ignores it, so the same name can
        // be reused afterwards.
        SpHelper.SorguCalistir("UPDATE SGRUP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SGRUPID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SGRUP", id, "Stok Grubu Silindi \\ " + adi);
    }

    // ---------------- ÖKC Kısımları (GELIRGRUP) ----------------

    public static List<OkcKisimTanim> Kisimlar(KayitDurum durum)
    {
        var sonuc = new List<OkcKisimTanim>();
        // KODU is cast to text and trimmed so it compares and displays uniformly. KDV and OKCKDVID
        // default to 0 when NULL. Rows are filtered with the unaliased SilKosul because only one
        // table is read.
        var dt = SpHelper.SorguTablo(@"SELECT GGID, LTRIM(RTRIM(ISNULL(CAST(KODU AS VARCHAR(20)),''))) KODU,
                      ISNULL(ADI,'') ADI, ISNULL(KDV,0) KDV, ISNULL(OKCKDVID,0) OKCKDVID
               FROM GELIRGRUP WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY KODU",
            ("@F", FirmaId));
        // Kodu is trimmed again on the C# side; KDV is read as a decimal.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new OkcKisimTanim
            {
                Id = DrUzanti.Tam(r, "GGID"),
                Kodu = DrUzanti.Str(r, "KODU").Trim(),
                Adi = DrUzanti.Str(r, "ADI"),
                Kdv = DrUzanti.Ondalik(r, "KDV"),
                OkcKdvId = DrUzanti.Tam(r, "OKCKDVID"),
            });
        return sonuc;
    }

    /// <summary>
    /// Same insert-or-update pattern as GrupKaydet, keyed by GGID. Here the code, not the name,
    /// must be unique and non-empty, and the new row is stored with SUBEID 0.
    /// </summary>
    public static int KisimKaydet(int id, string kodu, string adi, decimal kdv, int okcKdvId)
    {
        kodu = kodu.Trim(); adi = adi.Trim();
        // Checked after trimming, so a code of spaces only is rejected here.
        if (kodu.Length == 0) throw new Exception("Kısım kodu boş olamaz (STOK.GGRUP bu koda bağlanır).");
        // At most 5 characters after trimming; "12345" passes and "123456" throws before any
        // database call.
        if (kodu.Length > 5) throw new Exception("Kısım kodu en çok 5 karakter olabilir.");
        // Compares the stored code cast to text, trimmed and upper-cased against the upper-cased
        // input. Stored " ab " therefore collides with a new "AB". Only non-deleted rows other
        // than this one are counted.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM GELIRGRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND GGID<>@ID AND ISNULL(SIL,0)=0
                AND UPPER(LTRIM(RTRIM(ISNULL(CAST(KODU AS VARCHAR(20)),''))))=UPPER(@KODU)",
            ("@F", FirmaId), ("@ID", id), ("@KODU", kodu))) > 0)
            throw new Exception("“" + kodu + "” kodlu bir kısım zaten var.");
        if (id <= 0)
        {
            // SUBEID is written as 0 instead of the session branch, so sections are shared across
            // branches of the firm.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO GELIRGRUP (FIRMAID, SUBEID, KODU, ADI, KDV, OKCKDVID,
                                         SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @ADI, @KDV, @OKC, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@KODU", kodu), ("@ADI", adi),
                ("@KDV", (int)kdv), ("@OKC", okcKdvId), ("@U", UserId)));
            LogServis.Ekle("GELIRGRUP", id, "ÖKC Kısmı Eklendi \\ " + kodu + " " + adi);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it, as in GrupKaydet.
            var log = LogServis.Izle("GELIRGRUP", "GGID", id);
            SpHelper.SorguCalistir(@"UPDATE GELIRGRUP SET KODU=@KODU, ADI=@ADI, KDV=@KDV, OKCKDVID=@OKC,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE GGID=@ID AND FIRMAID=@F",
                ("@KODU", kodu), ("@ADI", adi), ("@KDV", (int)kdv), ("@OKC", okcKdvId),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a section by GGID within the current firm; kodu only feeds the log text.
    /// </summary>
    public static void KisimSil(int id, string kodu)
    {
        SpHelper.SorguCalistir("UPDATE GELIRGRUP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE GGID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("GELIRGRUP", id, "ÖKC Kısmı Silindi \\ " + kodu);
    }

    /// <summary>
    /// Silmeden önce: bu kod STOK.GGRUP'ta (veya, GGRUP boşsa STOK.GRUPID→SGRUP.POSGRUBU
    /// üzerinden) kaç stok tarafından kullanılıyor.
    /// </summary>
    public static int KisimKullanan(string kodu) =>
        Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM STOK s WITH (NOLOCK)
              WHERE s.FIRMAID=@F AND ISNULL(s.SIL,0)=0 AND
                    (LTRIM(RTRIM(ISNULL(CAST(s.GGRUP AS VARCHAR(20)),''))) = @KODU
                     OR (ISNULL(CAST(s.GGRUP AS VARCHAR(20)),'') = '' AND EXISTS
                         (SELECT 1 FROM SGRUP g WITH (NOLOCK)
                          WHERE g.SGRUPID = s.GRUPID AND g.FIRMAID = s.FIRMAID
                            AND LTRIM(RTRIM(ISNULL(CAST(g.POSGRUBU AS VARCHAR(20)),''))) = @KODU)))",
            ("@F", FirmaId), ("@KODU", kodu)));

    // ---------------- Birimler ----------------

    public static List<BirimTanim> Birimler(KayitDurum durum)
    {
        var sonuc = new List<BirimTanim>();
        // Units of the firm in the requested state, ordered by unit name, with NULL texts turned
        // into empty strings.
        var dt = SpHelper.SorguTablo(@"SELECT SBIRIMID, ISNULL(BIRIM,'') BIRIM, ISNULL(BIRIMACIKLAMA,'') BIRIMACIKLAMA
               FROM SBIRIM WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY BIRIM",
            ("@F", FirmaId));
        // Fields are copied as read, without trimming.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new BirimTanim { Id = DrUzanti.Tam(r, "SBIRIMID"), Birim = DrUzanti.Str(r, "BIRIM"), Aciklama = DrUzanti.Str(r, "BIRIMACIKLAMA") });
        return sonuc;
    }

    /// <summary>
    /// Inserts or updates a unit; the unit name is required and must be unique case-insensitively
    /// among the firm's non-deleted units. The description may be empty.
    /// </summary>
    public static int BirimKaydet(int id, string birim, string aciklama)
    {
        birim = birim.Trim(); aciklama = aciklama.Trim();
        if (birim.Length == 0) throw new Exception("Birim adı boş olamaz.");
        // The row being edited is excluded through SBIRIMID<>@ID, so saving a unit under its own
        // name passes.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM SBIRIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND SBIRIMID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(BIRIM)=UPPER(@B)",
            ("@F", FirmaId), ("@ID", id), ("@B", birim))) > 0)
            throw new Exception("“" + birim + "” birimi zaten tanımlı.");
        if (id <= 0)
        {
            // SUBEID is stored as 0. The SELECT in the same batch returns the new identity.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO SBIRIM (FIRMAID, SUBEID, BIRIM, BIRIMACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @B, @A, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@B", birim), ("@A", aciklama), ("@U", UserId)));
            LogServis.Ekle("SBIRIM", id, "Birim Eklendi \\ " + birim);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it.
            var log = LogServis.Izle("SBIRIM", "SBIRIMID", id);
            SpHelper.SorguCalistir(@"UPDATE SBIRIM SET BIRIM=@B, BIRIMACIKLAMA=@A, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE SBIRIMID=@ID AND FIRMAID=@F",
                ("@B", birim), ("@A", aciklama), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a unit (SIL=-2) with delete audit columns; no check is made that stock still
    /// uses it.
    /// </summary>
    public static void BirimSil(int id, string birim)
    {
        SpHelper.SorguCalistir("UPDATE SBIRIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SBIRIMID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SBIRIM", id, "Birim Silindi \\ " + birim);
    }

    // ---------------- Renkler / Bedenler ----------------

    public static List<RenkTanim> Renkler(KayitDurum durum)
    {
        var sonuc = new List<RenkTanim>();
        // Colours of the firm, ordered by code; code and name are trimmed when building RenkTanim.
        var dt = SpHelper.SorguTablo(@"SELECT RENKLERID, ISNULL(RENKKODU,'') RENKKODU, ISNULL(RENKADI,'') RENKADI
               FROM RENKLER WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY RENKKODU",
            ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new RenkTanim(DrUzanti.Tam(r, "RENKLERID"), DrUzanti.Str(r, "RENKKODU").Trim(), DrUzanti.Str(r, "RENKADI").Trim()));
        return sonuc;
    }

    /// <summary>
    /// The colour name is required and unique; the code may be empty and is not checked for
    /// duplicates, so two colours may share a code.
    /// </summary>
    public static int RenkKaydet(int id, string kodu, string adi)
    {
        kodu = kodu.Trim(); adi = adi.Trim();
        if (adi.Length == 0) throw new Exception("Renk adı boş olamaz.");
        // Counts non-deleted colours of the firm with the same upper-cased name, other than this
        // id.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM RENKLER WITH (NOLOCK)
              WHERE FIRMAID=@F AND RENKLERID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(RENKADI)=UPPER(@ADI)",
            ("@F", FirmaId), ("@ID", id), ("@ADI", adi))) > 0)
            throw new Exception("“" + adi + "” adında bir renk zaten var.");
        if (id <= 0)
        {
            // New colours are stored with SUBEID 0 and SIL 0.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO RENKLER (FIRMAID, SUBEID, RENKKODU, RENKADI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @ADI, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@KODU", kodu), ("@ADI", adi), ("@U", UserId)));
            LogServis.Ekle("RENKLER", id, "Renk Eklendi \\ " + kodu + " " + adi);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it.
            var log = LogServis.Izle("RENKLER", "RENKLERID", id);
            SpHelper.SorguCalistir(@"UPDATE RENKLER SET RENKKODU=@KODU, RENKADI=@ADI, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE RENKLERID=@ID AND FIRMAID=@F",
                ("@KODU", kodu), ("@ADI", adi), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a colour. Callers can check RenkKullanan first, since BARKOD rows keep their
    /// RENKID after this.
    /// </summary>
    public static void RenkSil(int id, string adi)
    {
        SpHelper.SorguCalistir("UPDATE RENKLER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE RENKLERID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("RENKLER", id, "Renk Silindi \\ " + adi);
    }

    /// <summary>Silmeden önce: BARKOD'da bu renk kaç varyanta bağlanmış.</summary>
    public static int RenkKullanan(int id) =>
        Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM BARKOD WITH (NOLOCK) WHERE FIRMAID=@F AND RENKID=@ID AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@ID", id)));

    public static List<BedenTanim> Bedenler(KayitDurum durum)
    {
        var sonuc = new List<BedenTanim>();
        // Sizes of the firm in the requested state, ordered by size text.
        var dt = SpHelper.SorguTablo(@"SELECT BEDENLERID, ISNULL(BEDEN,'') BEDEN, ISNULL(BEDENACIKLAMA,'') BEDENACIKLAMA
               FROM BEDENLER WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY BEDEN",
            ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new BedenTanim(DrUzanti.Tam(r, "BEDENLERID"), DrUzanti.Str(r, "BEDEN").Trim(), DrUzanti.Str(r, "BEDENACIKLAMA").Trim()));
        return sonuc;
    }

    /// <summary>
    /// The size text is required and unique case-insensitively among non-deleted sizes of the firm;
    /// the description is optional.
    /// </summary>
    public static int BedenKaydet(int id, string beden, string aciklama)
    {
        beden = beden.Trim(); aciklama = aciklama.Trim();
        if (beden.Length == 0) throw new Exception("Beden boş olamaz.");
        // The row being edited is excluded, so an unchanged save passes.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM BEDENLER WITH (NOLOCK)
              WHERE FIRMAID=@F AND BEDENLERID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(BEDEN)=UPPER(@B)",
            ("@F", FirmaId), ("@ID", id), ("@B", beden))) > 0)
            throw new Exception("“" + beden + "” bedeni zaten tanımlı.");
        if (id <= 0)
        {
            // Stored with SUBEID 0; the new identity is returned by the trailing SELECT.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO BEDENLER (FIRMAID, SUBEID, BEDEN, BEDENACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @B, @ACIK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@B", beden), ("@ACIK", aciklama), ("@U", UserId)));
            LogServis.Ekle("BEDENLER", id, "Beden Eklendi \\ " + beden);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it.
            var log = LogServis.Izle("BEDENLER", "BEDENLERID", id);
            SpHelper.SorguCalistir(@"UPDATE BEDENLER SET BEDEN=@B, BEDENACIKLAMA=@ACIK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE BEDENLERID=@ID AND FIRMAID=@F",
                ("@B", beden), ("@ACIK", aciklama), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a size; BedenKullanan gives the BARKOD count to show before this.
    /// </summary>
    public static void BedenSil(int id, string beden)
    {
        SpHelper.SorguCalistir("UPDATE BEDENLER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BEDENLERID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("BEDENLER", id, "Beden Silindi \\ " + beden);
    }

    /// <summary>Silmeden önce: BARKOD'da bu beden kaç varyanta bağlanmış.</summary>
    public static int BedenKullanan(int id) =>
        Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM BARKOD WITH (NOLOCK) WHERE FIRMAID=@F AND BEDENID=@ID AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@ID", id)));

    // ---------------- KDV Muafiyet Kodları ----------------

    public static List<KdvMuafTanim> KdvMuafKodlari(KayitDurum durum)
    {
        var sonuc = new List<KdvMuafTanim>();
        // ORAN is read as text and defaults to '', so fractional forms are kept as typed. TIP
        // defaults to 0.
        var dt = SpHelper.SorguTablo(@"SELECT ID, ISNULL(KODU,'') KODU, ISNULL(ACIKLAMA,'') ACIKLAMA,
                      ISNULL(ORAN,'') ORAN, ISNULL(TIP,0) TIP
               FROM KDVMUAFTANIM WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY KODU",
            ("@F", FirmaId));
        // ORAN is passed through as a string, not parsed into a number.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new KdvMuafTanim { Id = DrUzanti.Tam(r, "ID"), Kodu = DrUzanti.Str(r, "KODU"), Aciklama = DrUzanti.Str(r, "ACIKLAMA"), Oran = DrUzanti.Str(r, "ORAN"), Tip = DrUzanti.Tam(r, "TIP") });
        return sonuc;
    }

    /// <summary>
    /// Code is required and unique among non-deleted rows of the firm; code and rate are
    /// length-limited after trimming.
    /// </summary>
    public static int KdvMuafKaydet(int id, string kodu, string aciklama, string oran, int tip)
    {
        kodu = kodu.Trim(); aciklama = aciklama.Trim(); oran = oran.Trim();
        if (kodu.Length == 0) throw new Exception("Kod boş olamaz.");
        // 10 characters is the upper bound after trimming, so "ABCDEFGHIJ" passes and an
        // 11-character code throws.
        if (kodu.Length > 10) throw new Exception("Kod en çok 10 karakter olabilir.");
        // The rate is checked only for length and may be empty; "9/10" (4 characters) passes.
        if (oran.Length > 10) throw new Exception("Oran en çok 10 karakter olabilir (kesir yazımı dahil, örn. \"9/10\").");
        // Duplicate check is on the code, compared upper-cased.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM KDVMUAFTANIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND ID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(KODU)=UPPER(@K)",
            ("@F", FirmaId), ("@ID", id), ("@K", kodu))) > 0)
            throw new Exception("“" + kodu + "” kodu zaten tanımlı.");
        if (id <= 0)
        {
            // SUBEID 0 and SIL 0 on insert; the new identity is returned in the same batch.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO KDVMUAFTANIM (FIRMAID, SUBEID, KODU, ACIKLAMA, ORAN, TIP,
                                            SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @K, @A, @O, @T, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@K", kodu), ("@A", aciklama), ("@O", oran), ("@T", tip), ("@U", UserId)));
            LogServis.Ekle("KDVMUAFTANIM", id, "Muafiyet Kodu Eklendi \\ " + kodu);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it, keyed by the ID column.
            var log = LogServis.Izle("KDVMUAFTANIM", "ID", id);
            SpHelper.SorguCalistir(@"UPDATE KDVMUAFTANIM SET KODU=@K, ACIKLAMA=@A, ORAN=@O, TIP=@T,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
                ("@K", kodu), ("@A", aciklama), ("@O", oran), ("@T", tip), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a tax-exemption code.
    /// </summary>
    public static void KdvMuafSil(int id, string kodu)
    {
        SpHelper.SorguCalistir("UPDATE KDVMUAFTANIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("KDVMUAFTANIM", id, "Muafiyet Kodu Silindi \\ " + kodu);
    }

    // ==================== DEPOLAR ====================

    public static List<DepoKayit> Depolar(KayitDurum durum)
    {
        var sonuc = new List<DepoKayit>();
        // SUBELER is joined on both branch id and firm, so a depot whose branch is missing or
        // belongs elsewhere still appears, with an empty branch name. The SIL filter uses alias D
        // so it applies to the depot row.
        var dt = SpHelper.SorguTablo(@"SELECT D.DEPOID, ISNULL(D.KODU,'') KODU, ISNULL(D.DEPOADI,'') DEPOADI,
                      ISNULL(D.ANADEPO,0) ANADEPO, ISNULL(D.SUBEFIYATKULLAN,0) SUBEFIYATKULLAN,
                      ISNULL(D.MIKTARKONTROL,0) MIKTARKONTROL,
                      ISNULL(D.SUBEID,0) SUBEID, ISNULL(S.SUBEADI,'') SUBEADI
               FROM DEPO D WITH (NOLOCK)
               LEFT JOIN SUBELER S WITH (NOLOCK) ON D.SUBEID = S.SUBEID AND S.FIRMAID = D.FIRMAID
               WHERE D.FIRMAID=@F AND " + SilKosul(durum, "D") + @"
               ORDER BY D.DEPOADI", ("@F", FirmaId));
        // The three flag columns default to 0 in SQL and are read through DrUzanti.Bool.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new DepoKayit
            {
                Id = DrUzanti.Tam(r, "DEPOID"), Kodu = DrUzanti.Str(r, "KODU"),
                Adi = DrUzanti.Str(r, "DEPOADI"),
                AnaDepo = DrUzanti.Bool(r, "ANADEPO"), SubeFiyatKullan = DrUzanti.Bool(r, "SUBEFIYATKULLAN"),
                MiktarKontrol = DrUzanti.Bool(r, "MIKTARKONTROL"),
                SubeId = DrUzanti.Tam(r, "SUBEID"), SubeAdi = DrUzanti.Str(r, "SUBEADI"),
            });
        return sonuc;
    }

    /// <summary>
    /// Inserts or updates a depot, which must name a branch. Name, code (1–5 characters) and branch
    /// are all required, and the name must be unique among the firm's non-deleted depots.
    /// </summary>
    public static int DepoKaydet(int id, string kodu, string adi, bool anaDepo, bool subeFiyatKullan,
        bool miktarKontrol, int subeId)
    {
        kodu = kodu.Trim(); adi = adi.Trim();
        // Validation order decides which message the user sees: an empty name is reported before
        // an empty code, and the code length before the missing branch.
        if (adi.Length == 0) throw new Exception("Depo adı boş olamaz.");
        if (kodu.Length == 0) throw new Exception("Depo kodu boş olamaz.");
        if (kodu.Length > 5) throw new Exception("Depo kodu en çok 5 karakter olabilir.");
        // 0 or a negative id means no branch was picked.
        if (subeId <= 0) throw new Exception("Şube seçiniz.");
        // Only the name is checked for duplicates; two depots may share a code.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM DEPO WITH (NOLOCK)
              WHERE FIRMAID=@F AND DEPOID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(DEPOADI)=UPPER(@ADI)",
            ("@F", FirmaId), ("@ID", id), ("@ADI", adi))) > 0)
            throw new Exception("\u201c" + adi + "\u201d adında bir depo zaten var.");

        if (id <= 0)
        {
            // Unlike the other lookup inserts, SUBEID comes from the caller's subeId, not 0 or the
            // session branch.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO DEPO (FIRMAID, SUBEID, KODU, DEPOADI, ANADEPO, SUBEFIYATKULLAN, MIKTARKONTROL,
                                     SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @ADI, @ANA, @SFK, @MK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", subeId), ("@KODU", kodu), ("@ADI", adi),
                ("@ANA", anaDepo), ("@SFK", subeFiyatKullan), ("@MK", miktarKontrol), ("@U", UserId)));
            LogServis.Ekle("DEPO", id, "Depo Eklendi \\ " + kodu + " " + adi);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it.
            var log = LogServis.Izle("DEPO", "DEPOID", id);
            // The update also moves the depot to the given branch.
            SpHelper.SorguCalistir(@"UPDATE DEPO SET KODU=@KODU, DEPOADI=@ADI, ANADEPO=@ANA, SUBEFIYATKULLAN=@SFK,
                         MIKTARKONTROL=@MK, SUBEID=@SUBE, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE DEPOID=@ID AND FIRMAID=@F",
                ("@KODU", kodu), ("@ADI", adi), ("@ANA", anaDepo), ("@SFK", subeFiyatKullan),
                ("@MK", miktarKontrol), ("@SUBE", subeId), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a depot; DepoKullanan counts users still pointing at it.
    /// </summary>
    public static void DepoSil(int id, string adi)
    {
        SpHelper.SorguCalistir("UPDATE DEPO SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE DEPOID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("DEPO", id, "Depo Silindi \\ " + adi);
    }

    /// <summary>Silmeden once: kac kullanici bu depoyu kullaniyor (NOVAUSER.DEPOID).</summary>
    public static int DepoKullanan(int depoId) =>
        Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM NOVAUSER WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND DEPOID=@D",
            ("@F", FirmaId), ("@D", depoId)));

    // ==================== ŞUBELER ====================

    public static List<SubeKayit> Subeler(KayitDurum durum)
    {
        var sonuc = new List<SubeKayit>();
        // Every text column is wrapped in ISNULL so the C# side never sees NULL strings.
        // KILITTARIHI is left nullable so "no lock date" stays distinguishable from a real date.
        var dt = SpHelper.SorguTablo(@"SELECT SUBEID, ISNULL(FIRMAID,0) FIRMAID, ISNULL(SUBEKODU,'') SUBEKODU, ISNULL(SUBEADI,'') SUBEADI,
                      ISNULL(ADRES1,'') ADRES1, ISNULL(ADRES2,'') ADRES2,
                      ISNULL(SUBEIL,'') SUBEIL, ISNULL(SUBEILCE,'') SUBEILCE,
                      ISNULL(SUBETEL,'') SUBETEL, ISNULL(SUBEFAX,'') SUBEFAX,
                      ISNULL(EMAIL,'') EMAIL, ISNULL(WEB,'') WEB,
                      ISNULL(YAZUNVANI,'') YAZUNVANI, ISNULL(SUBEVD,'') SUBEVD, ISNULL(SUBEVDNO,'') SUBEVDNO,
                      ISNULL(TSICILNO,'') TSICILNO, ISNULL(MERSISNO,'') MERSISNO, ISNULL(BANKAIBAN,'') BANKAIBAN,
                      KILITTARIHI,
                      ISNULL(EFATURA_AUTWSDL,'') EFATURA_AUTWSDL, ISNULL(EFATURA_WSDL,'') EFATURA_WSDL,
                      ISNULL(EFATURA_KULLANICI,'') EFATURA_KULLANICI, ISNULL(EFATURA_PAROLA,'') EFATURA_PAROLA,
                      ISNULL(EFATURA_PREFIKS,'') EFATURA_PREFIKS, ISNULL(EFATURA_PKUTUSU,'') EFATURA_PKUTUSU,
                      ISNULL(EFATURA_GONETIKET,'') EFATURA_GONETIKET,
                      ISNULL(EARSIV_WSDL,'') EARSIV_WSDL, ISNULL(EARSIV_KULLANICI,'') EARSIV_KULLANICI,
                      ISNULL(EARSIV_PAROLA,'') EARSIV_PAROLA, ISNULL(EARSIV_PREFIKS,'') EARSIV_PREFIKS,
                      ISNULL(EIRSALIYE_WSDL,'') EIRSALIYE_WSDL, ISNULL(EIRSALIYE_KULLANICI,'') EIRSALIYE_KULLANICI,
                      ISNULL(EIRSALIYE_PAROLA,'') EIRSALIYE_PAROLA, ISNULL(EIRSALIYE_PREFIKS,'') EIRSALIYE_PREFIKS,
                      ISNULL(EIRSALIYE_PKUTUSU,'') EIRSALIYE_PKUTUSU,
                      ISNULL(IKSUBEID,0) IKSUBEID, ISNULL(SUBESQLIP,'') SUBESQLIP,
                      ISNULL(SUBESQLUSER,'') SUBESQLUSER, ISNULL(SUBESQLPASS,'') SUBESQLPASS,
                      ISNULL(SUBESQLDB,'') SUBESQLDB
               FROM SUBELER WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY SUBEADI", ("@F", FirmaId));
        // KILITTARIHI becomes null for DBNull, otherwise it is converted to DateTime; all other
        // fields are copied as read.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new SubeKayit
            {
                Id = DrUzanti.Tam(r, "SUBEID"), FirmaId = DrUzanti.Tam(r, "FIRMAID"),
                Kodu = DrUzanti.Str(r, "SUBEKODU"), Adi = DrUzanti.Str(r, "SUBEADI"),
                Adres1 = DrUzanti.Str(r, "ADRES1"), Adres2 = DrUzanti.Str(r, "ADRES2"),
                Il = DrUzanti.Str(r, "SUBEIL"), Ilce = DrUzanti.Str(r, "SUBEILCE"),
                Tel = DrUzanti.Str(r, "SUBETEL"), Fax = DrUzanti.Str(r, "SUBEFAX"),
                Email = DrUzanti.Str(r, "EMAIL"), Web = DrUzanti.Str(r, "WEB"),
                YazUnvani = DrUzanti.Str(r, "YAZUNVANI"), SubeVd = DrUzanti.Str(r, "SUBEVD"),
                SubeVdNo = DrUzanti.Str(r, "SUBEVDNO"), TicaretSicilNo = DrUzanti.Str(r, "TSICILNO"),
                MersisNo = DrUzanti.Str(r, "MERSISNO"), BankaIban = DrUzanti.Str(r, "BANKAIBAN"),
                KilitTarihi = r["KILITTARIHI"] == DBNull.Value ? null : Convert.ToDateTime(r["KILITTARIHI"]),
                EfaturaAutWsdl = DrUzanti.Str(r, "EFATURA_AUTWSDL"), EfaturaWsdl = DrUzanti.Str(r, "EFATURA_WSDL"),
                EfaturaKullanici = DrUzanti.Str(r, "EFATURA_KULLANICI"), EfaturaParola = DrUzanti.Str(r, "EFATURA_PAROLA"),
                EfaturaPrefiks = DrUzanti.Str(r, "EFATURA_PREFIKS"), EfaturaPkutusu = DrUzanti.Str(r, "EFATURA_PKUTUSU"),
                EfaturaGonEtiket = DrUzanti.Str(r, "EFATURA_GONETIKET"),
                EarsivWsdl = DrUzanti.Str(r, "EARSIV_WSDL"), EarsivKullanici = DrUzanti.Str(r, "EARSIV_KULLANICI"),
                EarsivParola = DrUzanti.Str(r, "EARSIV_PAROLA"), EarsivPrefiks = DrUzanti.Str(r, "EARSIV_PREFIKS"),
                EirsaliyeWsdl = DrUzanti.Str(r, "EIRSALIYE_WSDL"), EirsaliyeKullanici = DrUzanti.Str(r, "EIRSALIYE_KULLANICI"),
                EirsaliyeParola = DrUzanti.Str(r, "EIRSALIYE_PAROLA"), EirsaliyePrefiks = DrUzanti.Str(r, "EIRSALIYE_PREFIKS"),
                EirsaliyePkutusu = DrUzanti.Str(r, "EIRSALIYE_PKUTUSU"),
                IkSubeId = DrUzanti.Tam(r, "IKSUBEID"),
                SqlIp = DrUzanti.Str(r, "SUBESQLIP"), SqlUser = DrUzanti.Str(r, "SUBESQLUSER"),
                SqlPass = DrUzanti.Str(r, "SUBESQLPASS"), SqlDb = DrUzanti.Str(r, "SUBESQLDB"),
            });
        return sonuc;
    }

    /// <summary>
    /// Saves a whole branch record from the object and returns its id. The object is modified in
    /// place: Kodu and Adi are trimmed, and on insert Id receives the new identity.
    /// </summary>
    public static int SubeKaydet(SubeKayit s)
    {
        // Only Kodu and Adi are trimmed; the other text fields are written exactly as given. A
        // null Kodu or Adi throws here.
        s.Kodu = s.Kodu.Trim(); s.Adi = s.Adi.Trim();
        if (s.Adi.Length == 0) throw new Exception("Şube adı boş olamaz.");
        // No duplicate-name query runs for branches; only the empty-name check above applies.
        if (s.Id <= 0)
        {
            // FIRMAID comes from the session, not from s.FirmaId. The tax number goes through
            // Vkn.Temizle on both insert and update, so the stored form is the same either way.
            // The parameter list must stay aligned with the column list, or values land in the
            // wrong columns.
            object r = SpHelper.Skaler(@"INSERT INTO SUBELER (FIRMAID, SUBEKODU, SUBEADI, ADRES1, ADRES2, SUBEIL, SUBEILCE,
                                       SUBETEL, SUBEFAX, EMAIL, WEB, YAZUNVANI, SUBEVD, SUBEVDNO,
                                       TSICILNO, MERSISNO, BANKAIBAN, KILITTARIHI,
                                       EFATURA_AUTWSDL, EFATURA_WSDL, EFATURA_KULLANICI, EFATURA_PAROLA,
                                       EFATURA_PREFIKS, EFATURA_PKUTUSU, EFATURA_GONETIKET,
                                       EARSIV_WSDL, EARSIV_KULLANICI, EARSIV_PAROLA, EARSIV_PREFIKS,
                                       EIRSALIYE_WSDL, EIRSALIYE_KULLANICI, EIRSALIYE_PAROLA, EIRSALIYE_PREFIKS,
                                       EIRSALIYE_PKUTUSU, IKSUBEID, SUBESQLIP, SUBESQLUSER, SUBESQLPASS, SUBESQLDB,
                                       SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @KODU, @ADI, @ADRES1, @ADRES2, @IL, @ILCE, @TEL, @FAX, @EMAIL, @WEB,
                          @YAZUNVANI, @SUBEVD, @SUBEVDNO, @TSICILNO, @MERSISNO, @BANKAIBAN, @KILITTARIHI,
                          @EFAUTWSDL, @EFWSDL, @EFKUL, @EFPAR, @EFPRE, @EFPK, @EFGONETIKET,
                          @EAWSDL, @EAKUL, @EAPAR, @EAPRE,
                          @EIWSDL, @EIKUL, @EIPAR, @EIPRE, @EIPK,
                          @IKSUBEID, @SQLIP, @SQLUSER, @SQLPASS, @SQLDB, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@KODU", s.Kodu), ("@ADI", s.Adi), ("@ADRES1", s.Adres1),
                ("@ADRES2", s.Adres2), ("@IL", s.Il), ("@ILCE", s.Ilce), ("@TEL", s.Tel),
                ("@FAX", s.Fax), ("@EMAIL", s.Email), ("@WEB", s.Web), ("@YAZUNVANI", s.YazUnvani),
                ("@SUBEVD", s.SubeVd), ("@SUBEVDNO", Vkn.Temizle(s.SubeVdNo)), ("@TSICILNO", s.TicaretSicilNo),
                ("@MERSISNO", s.MersisNo), ("@BANKAIBAN", s.BankaIban), ("@KILITTARIHI", s.KilitTarihi),
                ("@EFAUTWSDL", s.EfaturaAutWsdl), ("@EFWSDL", s.EfaturaWsdl), ("@EFKUL", s.EfaturaKullanici),
                ("@EFPAR", s.EfaturaParola), ("@EFPRE", s.EfaturaPrefiks), ("@EFPK", s.EfaturaPkutusu),
                ("@EFGONETIKET", s.EfaturaGonEtiket),
                ("@EAWSDL", s.EarsivWsdl), ("@EAKUL", s.EarsivKullanici),
                ("@EAPAR", s.EarsivParola), ("@EAPRE", s.EarsivPrefiks),
                ("@EIWSDL", s.EirsaliyeWsdl), ("@EIKUL", s.EirsaliyeKullanici),
                ("@EIPAR", s.EirsaliyeParola), ("@EIPRE", s.EirsaliyePrefiks),
                ("@EIPK", s.EirsaliyePkutusu),
                ("@IKSUBEID", s.IkSubeId), ("@SQLIP", s.SqlIp), ("@SQLUSER", s.SqlUser),
                ("@SQLPASS", s.SqlPass), ("@SQLDB", s.SqlDb), ("@U", UserId));
            // Assigned back to s so the caller's object carries the new id after insert.
            s.Id = Convert.ToInt32(r);
            LogServis.Ekle("SUBELER", s.Id, "Şube Eklendi \\ " + s.Kodu + " " + s.Adi);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it.
            var log = LogServis.Izle("SUBELER", "SUBEID", s.Id);
            // Every column is overwritten from s, so a caller must pass a fully loaded record;
            // blank fields replace stored values.
            SpHelper.SorguCalistir(@"UPDATE SUBELER SET SUBEKODU=@KODU, SUBEADI=@ADI, ADRES1=@ADRES1, ADRES2=@ADRES2,
                         SUBEIL=@IL, SUBEILCE=@ILCE, SUBETEL=@TEL, SUBEFAX=@FAX, EMAIL=@EMAIL, WEB=@WEB,
                         YAZUNVANI=@YAZUNVANI, SUBEVD=@SUBEVD, SUBEVDNO=@SUBEVDNO,
                         TSICILNO=@TSICILNO, MERSISNO=@MERSISNO, BANKAIBAN=@BANKAIBAN, KILITTARIHI=@KILITTARIHI,
                         EFATURA_AUTWSDL=@EFAUTWSDL, EFATURA_WSDL=@EFWSDL, EFATURA_KULLANICI=@EFKUL,
                         EFATURA_PAROLA=@EFPAR, EFATURA_PREFIKS=@EFPRE, EFATURA_PKUTUSU=@EFPK, EFATURA_GONETIKET=@EFGONETIKET,
                         EARSIV_WSDL=@EAWSDL, EARSIV_KULLANICI=@EAKUL, EARSIV_PAROLA=@EAPAR, EARSIV_PREFIKS=@EAPRE,
                         EIRSALIYE_WSDL=@EIWSDL, EIRSALIYE_KULLANICI=@EIKUL, EIRSALIYE_PAROLA=@EIPAR,
                         EIRSALIYE_PREFIKS=@EIPRE, EIRSALIYE_PKUTUSU=@EIPK,
                         IKSUBEID=@IKSUBEID, SUBESQLIP=@SQLIP, SUBESQLUSER=@SQLUSER, SUBESQLPASS=@SQLPASS, SUBESQLDB=@SQLDB,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE SUBEID=@ID AND FIRMAID=@F",
                ("@KODU", s.Kodu), ("@ADI", s.Adi), ("@ADRES1", s.Adres1), ("@ADRES2", s.Adres2),
                ("@IL", s.Il), ("@ILCE", s.Ilce), ("@TEL", s.Tel), ("@FAX", s.Fax),
                ("@EMAIL", s.Email), ("@WEB", s.Web), ("@YAZUNVANI", s.YazUnvani),
                ("@SUBEVD", s.SubeVd), ("@SUBEVDNO", Vkn.Temizle(s.SubeVdNo)), ("@TSICILNO", s.TicaretSicilNo),
                ("@MERSISNO", s.MersisNo), ("@BANKAIBAN", s.BankaIban), ("@KILITTARIHI", s.KilitTarihi),
                ("@EFAUTWSDL", s.EfaturaAutWsdl), ("@EFWSDL", s.EfaturaWsdl), ("@EFKUL", s.EfaturaKullanici),
                ("@EFPAR", s.EfaturaParola), ("@EFPRE", s.EfaturaPrefiks), ("@EFPK", s.EfaturaPkutusu),
                ("@EFGONETIKET", s.EfaturaGonEtiket),
                ("@EAWSDL", s.EarsivWsdl), ("@EAKUL", s.EarsivKullanici),
                ("@EAPAR", s.EarsivParola), ("@EAPRE", s.EarsivPrefiks),
                ("@EIWSDL", s.EirsaliyeWsdl), ("@EIKUL", s.EirsaliyeKullanici),
                ("@EIPAR", s.EirsaliyeParola), ("@EIPRE", s.EirsaliyePrefiks),
                ("@EIPK", s.EirsaliyePkutusu),
                ("@IKSUBEID", s.IkSubeId), ("@SQLIP", s.SqlIp), ("@SQLUSER", s.SqlUser),
                ("@SQLPASS", s.SqlPass), ("@SQLDB", s.SqlDb),
                ("@U", UserId), ("@ID", s.Id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        // Returns s.Id, which equals the id passed in for updates.
        return s.Id;
    }

    /// <summary>
    /// Soft-deletes a branch; SubeKullanan gives the user count to show first.
    /// </summary>
    public static void SubeSil(int id, string adi)
    {
        SpHelper.SorguCalistir("UPDATE SUBELER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SUBEID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SUBELER", id, "Şube Silindi \\ " + adi);
    }

    /// <summary>Silmeden once: kac kullanici bu subeyi kullaniyor (NOVAUSER.SUBEID).</summary>
    public static int SubeKullanan(int subeId) =>
        Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM NOVAUSER WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND SUBEID=@S",
            ("@F", FirmaId), ("@S", subeId)));

    // ==================== SAYAÇLAR ====================

    public static List<SayacKayit> Sayaclar(KayitDurum durum)
    {
        var sonuc = new List<SayacKayit>();
        // Counters of the firm, ordered by their key (TABLENAME), with branch and current number
        // defaulting to 0.
        var dt = SpHelper.SorguTablo(@"SELECT SAYACLARID, ISNULL(TABLENAME,'') TABLENAME, ISNULL(SUBEID,0) SUBEID, ISNULL(SIRANO,0) SIRANO
               FROM SAYACLAR WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY TABLENAME", ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new SayacKayit
            {
                Id = DrUzanti.Tam(r, "SAYACLARID"), TabloAdi = DrUzanti.Str(r, "TABLENAME"),
                SubeId = DrUzanti.Tam(r, "SUBEID"), Sirano = DrUzanti.Tam(r, "SIRANO"),
            });
        return sonuc;
    }

    /// <summary>
    /// Inserts or updates a counter row keyed by TABLENAME. No duplicate-key check runs, and no
    /// ADD_* or EDIT_* columns are written.
    /// </summary>
    public static int SayacKaydet(int id, string tabloAdi, int subeId, int sirano)
    {
        tabloAdi = tabloAdi.Trim();
        // Only the key is required; subeId and sirano are stored as given, including 0 or negative
        // values.
        if (tabloAdi.Length == 0) throw new Exception("Sayaç anahtarı (TABLENAME) boş olamaz.");
        if (id <= 0)
        {
            // Stores SIRANO directly, so the counter starts at exactly the number given.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO SAYACLAR (FIRMAID, SUBEID, TABLENAME, SIRANO, SIL)
                  VALUES (@F, @S, @T, @SN, 0);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@S", subeId), ("@T", tabloAdi), ("@SN", sirano)));
            LogServis.Ekle("SAYACLAR", id, $"Sayaç Eklendi \\ {tabloAdi} = {sirano}");
        }
        else
        {
            var log = LogServis.Izle("SAYACLAR", "SAYACLARID", id);
            // Overwrites SIRANO with the caller's value; saving an edited row replaces whatever
            // value the counter had reached.
            SpHelper.SorguCalistir(@"UPDATE SAYACLAR SET SUBEID=@S, TABLENAME=@T, SIRANO=@SN
                  WHERE SAYACLARID=@ID AND FIRMAID=@F",
                ("@S", subeId), ("@T", tabloAdi), ("@SN", sirano), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// Soft-deletes a counter by setting SIL=-2 only; no delete date or user is written.
    /// </summary>
    public static void SayacSil(int id, string tabloAdi)
    {
        SpHelper.SorguCalistir("UPDATE SAYACLAR SET SIL=-2 WHERE SAYACLARID=@ID AND FIRMAID=@F",
            ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SAYACLAR", id, "Sayaç Silindi \\ " + tabloAdi);
    }

    // ---------------- Muhasebe Grupları ----------------

    public static List<MuhGrupTipi> MuhGrupTipleri()
    {
        var sonuc = new List<MuhGrupTipi>();
        // Reads every type row, ordered by TIPID, with no firm or SIL filter.
        var dt = SpHelper.SorguTablo("SELECT TIPID, ACIKLAMA FROM FU_MUHGRUPTIP ORDER BY TIPID");
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new MuhGrupTipi(DrUzanti.Tam(r, "TIPID"), DrUzanti.Str(r, "ACIKLAMA")));
        return sonuc;
    }

    /// <summary>Verilen tipteki aktif (SIL=0/NULL, AKTIF=1) gruplar.</summary>
    public static List<MuhGrupTanim> MuhGruplarTip(int tipId)
    {
        // Used for pickers; unlike MuhGruplar, it ignores KayitDurum and requires both AKTIF=1 and
        // SIL 0 or NULL.
        var sonuc = new List<MuhGrupTanim>();
        // NULL AKTIF counts as inactive here.
        var dt = SpHelper.SorguTablo(@"SELECT GRUPID, ISNULL(GRUPKODU,'') GRUPKODU, ISNULL(GRUPADI,'') GRUPADI
              FROM MUH_GRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND TIPID=@TIP AND ISNULL(AKTIF,0)=1 AND ISNULL(SIL,0)=0
              ORDER BY GRUPADI",
            ("@F", FirmaId), ("@TIP", tipId));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new MuhGrupTanim { Id = DrUzanti.Tam(r, "GRUPID"), Kodu = DrUzanti.Str(r, "GRUPKODU"), Adi = DrUzanti.Str(r, "GRUPADI") });
        return sonuc;
    }

    public static List<MuhGrupTanim> MuhGruplar(KayitDurum durum)
    {
        var sonuc = new List<MuhGrupTanim>();
        // Every state-filtered group is returned with its type description from a LEFT JOIN, so a
        // group with an unknown TIPID still appears, with an empty TURADI. Ordering by type and
        // then name keeps each type's groups together.
        var dt = SpHelper.SorguTablo(@"SELECT G.GRUPID, ISNULL(G.GRUPKODU,'') GRUPKODU, ISNULL(G.GRUPADI,'') GRUPADI,
                      ISNULL(G.ACIKLAMA,'') ACIKLAMA, ISNULL(G.TIPID,0) TIPID, ISNULL(T.ACIKLAMA,'') TURADI,
                      ISNULL(G.ANAGRUBU,'') ANAGRUBU, ISNULL(G.AKTIF,0) AKTIF,
                      ISNULL(G.SERI,'') SERI, ISNULL(G.SIRANO,0) SIRANO,
                      ISNULL(G.PRIMORAN,0) PRIMORAN, ISNULL(G.PRIMDVZ,'') PRIMDVZ,
                      ISNULL(G.OKCSIFRE,'') OKCSIFRE
               FROM MUH_GRUP G WITH (NOLOCK)
               LEFT JOIN FU_MUHGRUPTIP T ON T.TIPID = G.TIPID
               WHERE G.FIRMAID=@F AND " + SilKosul(durum, "G") + @"
               ORDER BY G.TIPID, G.GRUPADI", ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new MuhGrupTanim
            {
                Id = DrUzanti.Tam(r, "GRUPID"), Kodu = DrUzanti.Str(r, "GRUPKODU"),
                Adi = DrUzanti.Str(r, "GRUPADI"), Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                TipId = DrUzanti.Tam(r, "TIPID"), TurAdi = DrUzanti.Str(r, "TURADI"),
                AnaGrubu = DrUzanti.Str(r, "ANAGRUBU"), Aktif = DrUzanti.Bool(r, "AKTIF"),
                Seri = DrUzanti.Str(r, "SERI"), SiraNo = DrUzanti.Tam(r, "SIRANO"),
                PrimOran = DrUzanti.Ondalik(r, "PRIMORAN"), PrimDoviz = DrUzanti.Str(r, "PRIMDVZ"),
                OkcSifre = DrUzanti.Str(r, "OKCSIFRE"),
            });
        return sonuc;
    }

    /// <summary>
    /// Saves an accounting group from the object, writing the id back into it on insert. Afterwards
    /// it recomputes ANAGRUPID from AnaGrubu for this row.
    /// </summary>
    public static int MuhGrupKaydet(MuhGrupTanim g)
    {
        // All seven text fields are trimmed on the object itself; any of them being null throws
        // here.
        g.Kodu = g.Kodu.Trim(); g.Adi = g.Adi.Trim(); g.Aciklama = g.Aciklama.Trim();
        g.AnaGrubu = g.AnaGrubu.Trim(); g.Seri = g.Seri.Trim(); g.PrimDoviz = g.PrimDoviz.Trim();
        g.OkcSifre = g.OkcSifre.Trim();
        if (g.Adi.Length == 0) throw new Exception("Grup adı boş olamaz.");
        // Names need only be unique within the same TIPID, so two types may each have a group of
        // the same name.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM MUH_GRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND GRUPID<>@ID AND ISNULL(SIL,0)=0 AND TIPID=@TIP AND UPPER(GRUPADI)=UPPER(@ADI)",
            ("@F", FirmaId), ("@ID", g.Id), ("@TIP", g.TipId), ("@ADI", g.Adi))) > 0)
            throw new Exception("\u201c" + g.Adi + "\u201d adında (aynı türde) bir grup zaten var.");
        // g.Id ≤ 0 selects insert; a new group is stored with SUBEID 0 and SIL 0.
        if (g.Id <= 0)
        {
            object r = SpHelper.Skaler(@"INSERT INTO MUH_GRUP (FIRMAID, SUBEID, GRUPKODU, GRUPADI, ACIKLAMA, TIPID, ANAGRUBU,
                                         AKTIF, SERI, SIRANO, PRIMORAN, PRIMDVZ, OKCSIFRE,
                                         SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @ADI, @ACIK, @TIP, @ANA, @AKTIF, @SERI, @SIRA, @PRIM, @DVZ, @OKC,
                          0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@KODU", g.Kodu), ("@ADI", g.Adi), ("@ACIK", g.Aciklama),
                ("@TIP", g.TipId), ("@ANA", g.AnaGrubu), ("@AKTIF", g.Aktif),
                ("@SERI", g.Seri), ("@SIRA", g.SiraNo), ("@PRIM", g.PrimOran),
                ("@DVZ", g.PrimDoviz), ("@OKC", g.OkcSifre), ("@U", UserId));
            // Set before the ANAGRUPID update below, which needs the real id to find this row.
            g.Id = Convert.ToInt32(r);
            LogServis.Ekle("MUH_GRUP", g.Id, "Muhasebe Grubu Eklendi \\ " + g.Kodu + " " + g.Adi);
        }
        else
        {
            // Tracker taken before the UPDATE and closed after it. The ANAGRUPID pass below runs
            // outside this pair.
            var log = LogServis.Izle("MUH_GRUP", "GRUPID", g.Id);
            SpHelper.SorguCalistir(@"UPDATE MUH_GRUP SET GRUPKODU=@KODU, GRUPADI=@ADI, ACIKLAMA=@ACIK, TIPID=@TIP,
                         ANAGRUBU=@ANA, AKTIF=@AKTIF, SERI=@SERI, SIRANO=@SIRA, PRIMORAN=@PRIM,
                         PRIMDVZ=@DVZ, OKCSIFRE=@OKC, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE GRUPID=@ID AND FIRMAID=@F",
                ("@KODU", g.Kodu), ("@ADI", g.Adi), ("@ACIK", g.Aciklama), ("@TIP", g.TipId),
                ("@ANA", g.AnaGrubu), ("@AKTIF", g.Aktif), ("@SERI", g.Seri), ("@SIRA", g.SiraNo),
                ("@PRIM", g.PrimOran), ("@DVZ", g.PrimDoviz), ("@OKC", g.OkcSifre),
                ("@U", UserId), ("@ID", g.Id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        // AnaGrubu names the parent group by code or name (a flat's project): its id goes to ANAGRUPID,
        // which the real-estate flat pickers and the status report read.
        SpHelper.SorguCalistir(@"UPDATE MUH_GRUP SET ANAGRUPID=(SELECT MIN(P.GRUPID) FROM MUH_GRUP P
                  WHERE P.FIRMAID=MUH_GRUP.FIRMAID AND ISNULL(P.SIL,0)=0 AND P.GRUPID<>MUH_GRUP.GRUPID AND ISNULL(MUH_GRUP.ANAGRUBU,'')<>''
                    AND (UPPER(P.GRUPKODU)=UPPER(MUH_GRUP.ANAGRUBU) OR UPPER(P.GRUPADI)=UPPER(MUH_GRUP.ANAGRUBU)))
              WHERE GRUPID=@ID AND FIRMAID=@F", ("@ID", g.Id), ("@F", FirmaId));
        // Runs after both insert and update. Example: AnaGrubu "p1" where group 12 has code "P1"
        // and group 9 has name "P1" gives ANAGRUPID 9, because MIN is taken. An empty AnaGrubu or
        // no match sets ANAGRUPID to NULL, and the group itself is never chosen.
        return g.Id;
    }

    /// <summary>
    /// Soft-deletes an accounting group. Other groups' ANAGRUPID values pointing to it are not
    /// recalculated here; they change only when those groups are saved again.
    /// </summary>
    public static void MuhGrupSil(int id, string adi)
    {
        SpHelper.SorguCalistir("UPDATE MUH_GRUP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE GRUPID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("MUH_GRUP", id, "Muhasebe Grubu Silindi \\ " + adi);
    }
}
