/*
 * Lists, saves and soft-deletes tour vehicles in T_ARAC for the firm of the signed-in user. Every
 * query is limited to FirmaId, which is read from the session each time it is used. Listing
 * filters rows by SIL state. AracKaydet trims and checks the plate, rejects a plate already held
 * by another active vehicle, then inserts when id is 0 or less and updates otherwise, logging both
 * cases. AracSil marks the row with SIL -2 and logs it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Tur Otomasyonu — araç tanımları.
///
/// Plaka benzersiz olmalıdır (aynı firmada).
/// Silerken silinir değil, SIL = -2 yapılır.
/// </summary>
public static class TurAracServis
{
    /// <summary>
    /// These read Oturum.Kullanici on every access and cache nothing, so each query uses whoever is
    /// signed in when it runs.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    // -----------------------------------------------------------------
    // Kayıt durumuna göre SIL filtresi.
    // -----------------------------------------------------------------
    private static string SilKosul(KayitDurum d, string alias = "") => d switch
    {
        KayitDurum.Aktif => $"ISNULL({alias}SIL,0)=0",
        KayitDurum.Pasif => $"ISNULL({alias}SIL,0)=-1",
        _ => $"ISNULL({alias}SIL,0) NOT IN (0,-1)",
    };

    // =================================================================
    // LİSTELE — plakaya göre sıralı. Program, bölge ve şoför adı BİRLEŞTİRİLMİŞ olarak gelir.
    // =================================================================
    public static List<TurArac> Araclar(KayitDurum durum)
    {
        var liste = new List<TurArac>();
        // The a. alias binds the SIL filter to the vehicle row in the joined query. kosul comes
        // only from the fixed strings in SilKosul, while the firm id goes in as the @F parameter.
        string kosul = SilKosul(durum, "a.");

        // The LEFT JOINs keep vehicles that have no program, region or driver; for those the name
        // comes back empty and the id 0. Each join also matches FIRMAID, so names come only from
        // the same firm's rows.
        string sql = @"SELECT a.ARACID, ISNULL(a.PLAKA,'') PLAKA, ISNULL(a.MARKA,'') MARKA, ISNULL(a.MODELYILI,'') MODELYILI,
                      ISNULL(a.KAPASITE,0) KAPASITE, ISNULL(a.DOLUKISI,0) DOLUKISI,
                      ISNULL(a.PROGRAMID,0) PROGRAMID, ISNULL(p.PROGRAMADI,'') PROGRAMADI,
                      ISNULL(a.BOLGEID,0) BOLGEID, ISNULL(g.BOLGE,'') BOLGE,
                      ISNULL(a.SOFORID,0) SOFORID, ISNULL(s.ADISOYADI,'') ADISOYADI,
                      ISNULL(a.ARACSAHIBI,'') ARACSAHIBI, ISNULL(a.ARACSAHIBITEL,'') ARACSAHIBITEL,
                      ISNULL(a.AKTIF,0) AKTIF, ISNULL(a.ARACNOT,'') ARACNOT
               FROM T_ARAC a WITH (NOLOCK)
               LEFT JOIN T_PROGRAMLAR p WITH (NOLOCK) ON p.PROGRAMID=a.PROGRAMID AND p.FIRMAID=a.FIRMAID
               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=a.BOLGEID AND g.FIRMAID=a.FIRMAID
               LEFT JOIN T_SOFOR s WITH (NOLOCK) ON s.SOFORID=a.SOFORID AND s.FIRMAID=a.FIRMAID
               WHERE a.FIRMAID=@F AND " + kosul + @"
               ORDER BY a.PLAKA";

        DataTable dt = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
        {
            // The column names read here must match the aliases in the SELECT above. DOLUKISI is
            // read here, but AracKaydet never writes it.
            liste.Add(new TurArac
            {
                Id          = DrUzanti.Tam(r, "ARACID"),
                Plaka       = DrUzanti.Str(r, "PLAKA"),
                Marka       = DrUzanti.Str(r, "MARKA"),
                ModelYili   = DrUzanti.Str(r, "MODELYILI"),
                Kapasite    = DrUzanti.Tam(r, "KAPASITE"),
                DoluKisi    = DrUzanti.Tam(r, "DOLUKISI"),
                ProgramId   = DrUzanti.Tam(r, "PROGRAMID"),
                ProgramAdi  = DrUzanti.Str(r, "PROGRAMADI"),
                BolgeId     = DrUzanti.Tam(r, "BOLGEID"),
                BolgeAdi    = DrUzanti.Str(r, "BOLGE"),
                SoforId     = DrUzanti.Tam(r, "SOFORID"),
                SoforAdi    = DrUzanti.Str(r, "ADISOYADI"),
                AracSahibi  = DrUzanti.Str(r, "ARACSAHIBI"),
                AracSahibiTel = DrUzanti.Str(r, "ARACSAHIBITEL"),
                Aktif       = DrUzanti.Bool(r, "AKTIF"),
                AracNot     = DrUzanti.Str(r, "ARACNOT"),
            });
        }
        return liste;
    }

    // =================================================================
    // KAYDET — varsa güncelle, yoksa ekle. id<=0 ise ekleme.
    // =================================================================
    public static int AracKaydet(int id, string plaka, string marka, string modelYili, int kapasite,
                                 int programId, int bolgeId, int soforId, string aracSahibi,
                                 string aracSahibiTel, bool aktif, string aracNot)
    {
        // The plate is trimmed before both the empty check and the duplicate query, so a plate
        // made only of spaces is rejected and stored plates have no outer spaces.
        plaka = plaka.Trim();
        if (plaka.Length == 0) throw new Exception("Plaka boş olamaz.");

        // Aynı plaka (aynı firma, aynı kayıt değilse) ikinci kez kaydedilemez.
        object adet = SpHelper.Skaler(@"SELECT COUNT(*) FROM T_ARAC WITH (NOLOCK)
              WHERE FIRMAID=@F AND ARACID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(PLAKA)=UPPER(@PLAKA)",
              ("@F", FirmaId), ("@ID", id), ("@PLAKA", plaka));
        // UPPER on both sides makes '34 abc 12' clash with '34 ABC 12'. Only rows with SIL 0 or
        // NULL count, so a passive or deleted vehicle does not block the plate. ARACID<>@ID leaves
        // out the record being edited, so it can keep its own plate.
        int sayac = Convert.ToInt32(adet);
        if (sayac > 0) throw new Exception("“" + plaka + "” plakalı bir araç zaten var.");

        // An id of 0 or less means a new vehicle; any other id is updated in place within the
        // current firm.
        if (id <= 0)
        {
            // SUBEID, SIL 0 and the ADD_ fields are set only here, and the UPDATE below leaves
            // them unchanged. The batch ends by selecting SCOPE_IDENTITY as INT, which comes back
            // as the new ARACID.
            object yeniId = SpHelper.Skaler(@"INSERT INTO T_ARAC (FIRMAID, SUBEID, PLAKA, MARKA, MODELYILI, KAPASITE, PROGRAMID, BOLGEID,
                                        SOFORID, ARACSAHIBI, ARACSAHIBITEL, AKTIF, ARACNOT, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @PLAKA, @MARKA, @MYILI, @KAP, @PROGRAM, @BOLGE, @SOFOR, @SAHIBI, @SAHIBITEL,
                          @AKTIF, @NOT, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@PLAKA", plaka), ("@MARKA", marka.Trim()),
                ("@MYILI", modelYili.Trim()), ("@KAP", kapasite), ("@PROGRAM", programId), ("@BOLGE", bolgeId),
                ("@SOFOR", soforId), ("@SAHIBI", aracSahibi.Trim()), ("@SAHIBITEL", aracSahibiTel.Trim()),
                ("@AKTIF", aktif), ("@NOT", aracNot.Trim()), ("@U", UserId));
            id = Convert.ToInt32(yeniId);

            LogServis.Ekle("T_ARAC", id, "Tur Aracı Eklendi \\ " + plaka);
        }
        else
        {
            // The tracker is taken before the UPDATE, while the row still holds its earlier
            // values, and DuzeltLogla runs only after it; keep the statement between them.
            LogIzleme eski = LogServis.Izle("T_ARAC", "ARACID", id);
            // FIRMAID in the WHERE limits the change to the current firm. If no row matches,
            // nothing changes and the given id is still returned.
            SpHelper.SorguCalistir(@"UPDATE T_ARAC SET PLAKA=@PLAKA, MARKA=@MARKA, MODELYILI=@MYILI, KAPASITE=@KAP, PROGRAMID=@PROGRAM,
                         BOLGEID=@BOLGE, SOFORID=@SOFOR, ARACSAHIBI=@SAHIBI, ARACSAHIBITEL=@SAHIBITEL, AKTIF=@AKTIF,
                         ARACNOT=@NOT, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE ARACID=@ID AND FIRMAID=@F",
                ("@PLAKA", plaka), ("@MARKA", marka.Trim()), ("@MYILI", modelYili.Trim()), ("@KAP", kapasite),
                ("@PROGRAM", programId), ("@BOLGE", bolgeId), ("@SOFOR", soforId), ("@SAHIBI", aracSahibi.Trim()),
                ("@SAHIBITEL", aracSahibiTel.Trim()), ("@AKTIF", aktif), ("@NOT", aracNot.Trim()),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            eski.DuzeltLogla();
        }
        return id;
    }

    // =================================================================
    // SİL — soft delete (SIL = -2).
    // =================================================================
    public static void AracSil(int id, string plaka)
    {
        // The row stays in the table with SIL -2 and its DEL_ fields set. Araclar no longer
        // returns it for Aktif or Pasif but does for any other state, and its plate drops out of
        // the duplicate check. plaka is used only in the log text.
        SpHelper.SorguCalistir(
            "UPDATE T_ARAC SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ARACID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_ARAC", id, "Tur Aracı Silindi \\ " + plaka);
    }
}
