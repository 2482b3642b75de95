/*
 * Lists, saves and soft-deletes regions in T_BOLGE for the signed-in user's firm; each region has
 * a name and a fee in a stated currency. It follows the same steps as the other Tur services: a
 * SIL filter for listing, a case-insensitive duplicate-name check among active rows before saving,
 * insert or update chosen by id, and a SIL -2 mark on delete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Tur Otomasyonu — bölge tanımları.
/// </summary>
public static class TurBolgeServis
{
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// There is no alias parameter because Bolgeler reads T_BOLGE alone. NULL counts as active (0),
    /// Pasif is -1, and any other state returns rows outside those two values, deleted ones
    /// included.
    /// </summary>
    private static string SilKosul(KayitDurum d) => d switch
    {
        KayitDurum.Aktif => "ISNULL(SIL,0)=0",
        KayitDurum.Pasif => "ISNULL(SIL,0)=-1",
        _ => "ISNULL(SIL,0) NOT IN (0,-1)",
    };

    // =================================================================
    // LİSTELE
    // =================================================================
    public static List<TurBolge> Bolgeler(KayitDurum durum)
    {
        var liste = new List<TurBolge>();
        string kosul = SilKosul(durum);

        // Rows are ordered by region name. UCRET and UCRETDVZ come back as 0 and an empty string
        // when NULL.
        string sql = @"SELECT BOLGEID, ISNULL(BOLGE,'') BOLGE, ISNULL(UCRET,0) UCRET, ISNULL(UCRETDVZ,'') UCRETDVZ
               FROM T_BOLGE WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + kosul + @"
               ORDER BY BOLGE";

        DataTable dt = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new TurBolge
            {
                Id = DrUzanti.Tam(r, "BOLGEID"),
                Bolge = DrUzanti.Str(r, "BOLGE"),
                Ucret = DrUzanti.Ondalik(r, "UCRET"),
                UcretDvz = DrUzanti.Str(r, "UCRETDVZ"),
            });
        }
        return liste;
    }

    // =================================================================
    // KAYDET
    // =================================================================
    public static int BolgeKaydet(int id, string bolge, decimal ucret, string ucretDvz)
    {
        bolge = bolge.Trim();
        if (bolge.Length == 0) throw new Exception("Bölge adı boş olamaz.");

        object adet = SpHelper.Skaler(@"SELECT COUNT(*) FROM T_BOLGE WITH (NOLOCK)
              WHERE FIRMAID=@F AND BOLGEID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(BOLGE)=UPPER(@BOLGE)",
              ("@F", FirmaId), ("@ID", id), ("@BOLGE", bolge));
        // With an active region 'Merkez', saving 'MERKEZ' under another id fails. Saving it under
        // the same id passes, because BOLGEID<>@ID drops that row from the count.
        if (Convert.ToInt32(adet) > 0) throw new Exception("“" + bolge + "” adında bir bölge zaten var.");

        if (id <= 0)
        {
            // The currency code is stored as passed, with no trimming, unlike the name.
            object yeni = SpHelper.Skaler(@"INSERT INTO T_BOLGE (FIRMAID, SUBEID, BOLGE, UCRET, UCRETDVZ, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @BOLGE, @UCRET, @DVZ, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@BOLGE", bolge),
                ("@UCRET", ucret), ("@DVZ", ucretDvz), ("@U", UserId));
            id = Convert.ToInt32(yeni);

            LogServis.Ekle("T_BOLGE", id, "Tur Bölgesi Eklendi \\ " + bolge);
        }
        else
        {
            // The tracker is taken before the UPDATE runs and closed with DuzeltLogla after it.
            LogIzleme eski = LogServis.Izle("T_BOLGE", "BOLGEID", id);
            SpHelper.SorguCalistir(@"UPDATE T_BOLGE SET BOLGE=@BOLGE, UCRET=@UCRET, UCRETDVZ=@DVZ,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE BOLGEID=@ID AND FIRMAID=@F",
                ("@BOLGE", bolge), ("@UCRET", ucret), ("@DVZ", ucretDvz),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            eski.DuzeltLogla();
        }
        return id;
    }

    // =================================================================
    // SİL — soft delete
    // =================================================================
    public static void BolgeSil(int id, string bolge)
    {
        // FIRMAID in the WHERE keeps another firm's id from being marked. The row stays in the
        // table with SIL -2.
        SpHelper.SorguCalistir(
            "UPDATE T_BOLGE SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BOLGEID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_BOLGE", id, "Tur Bölgesi Silindi \\ " + bolge);
    }
}
