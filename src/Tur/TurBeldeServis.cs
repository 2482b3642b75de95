/*
 * Lists, saves and soft-deletes belde rows in T_BELDE for the signed-in user's firm. Each row
 * carries a region id, a vehicle price and a per-person price with a currency code, a distance and
 * a sort number. Beldeler filters by SIL state and joins in the region name. BeldeKaydet requires
 * a name and a region id above 0, rejects a name already used by another active belde, then
 * inserts or updates. BeldeSil sets SIL to -2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Tur Otomasyonu — belde tanımları. Bir belde belirli bir bölgeye aittir; bölge seçimi zorunludur.
/// </summary>
public static class TurBeldeServis
{
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Turns a record state into a SIL condition, with NULL counted as 0. Aktif gives 0, Pasif
    /// gives -1, and any other state matches every other value, including soft-deleted -2 rows. The
    /// optional alias, such as "b.", prefixes the column for queries that join other tables.
    /// </summary>
    private static string SilKosul(KayitDurum d, string alias = "") => d switch
    {
        KayitDurum.Aktif => $"ISNULL({alias}SIL,0)=0",
        KayitDurum.Pasif => $"ISNULL({alias}SIL,0)=-1",
        _ => $"ISNULL({alias}SIL,0) NOT IN (0,-1)",
    };

    // =================================================================
    // LİSTELE — belde adına göre sıralı; bölge adı birleştirilir.
    // =================================================================
    public static List<TurBelde> Beldeler(KayitDurum durum)
    {
        var liste = new List<TurBelde>();
        string kosul = SilKosul(durum, "b.");

        // The LEFT JOIN keeps a belde whose region is missing or belongs to another firm; its
        // BOLGEADI is then empty. Rows are ordered by name, not by BELDESIRANO.
        string sql = @"SELECT b.BELDEID, ISNULL(b.BELDEADI,'') BELDEADI, ISNULL(b.ARACFIYATI,0) ARACFIYATI,
                      ISNULL(b.KISIFIYATI,0) KISIFIYATI, ISNULL(b.DVZ,'') DVZ,
                      ISNULL(b.BOLGEID,0) BOLGEID, ISNULL(g.BOLGE,'') BOLGEADI,
                      ISNULL(b.UZAKLIK,0) UZAKLIK, ISNULL(b.BELDESIRANO,0) BELDESIRANO
               FROM T_BELDE b WITH (NOLOCK)
               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=b.BOLGEID AND g.FIRMAID=b.FIRMAID
               WHERE b.FIRMAID=@F AND " + kosul + @"
               ORDER BY b.BELDEADI";

        DataTable dt = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
        {
            // Both prices are read as decimals; the currency code in DVZ is kept as text beside
            // them.
            liste.Add(new TurBelde
            {
                Id = DrUzanti.Tam(r, "BELDEID"),
                BeldeAdi = DrUzanti.Str(r, "BELDEADI"),
                AracFiyati = DrUzanti.Ondalik(r, "ARACFIYATI"),
                KisiFiyati = DrUzanti.Ondalik(r, "KISIFIYATI"),
                Dvz = DrUzanti.Str(r, "DVZ"),
                BolgeId = DrUzanti.Tam(r, "BOLGEID"), BolgeAdi = DrUzanti.Str(r, "BOLGEADI"),
                Uzaklik = DrUzanti.Tam(r, "UZAKLIK"),
                BeldeSiraNo = DrUzanti.Tam(r, "BELDESIRANO"),
            });
        }
        return liste;
    }

    // =================================================================
    // KAYDET
    // =================================================================
    public static int BeldeKaydet(int id, string beldeAdi, int bolgeId,
                                  decimal aracFiyati, decimal kisiFiyati, string dvz,
                                  int uzaklik, int beldeSiraNo)
    {
        beldeAdi = beldeAdi.Trim();
        if (beldeAdi.Length == 0) throw new Exception("Belde adı boş olamaz.");
        // This only checks that a region id above 0 was passed, not that the region exists or is
        // active.
        if (bolgeId <= 0) throw new Exception("Bölge seçiniz.");

        // Aynı firmada aynı belde adı ikinci kez yazılamaz.
        object adet = SpHelper.Skaler(@"SELECT COUNT(*) FROM T_BELDE WITH (NOLOCK)
              WHERE FIRMAID=@F AND BELDEID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(BELDEADI)=UPPER(@ADI)",
              ("@F", FirmaId), ("@ID", id), ("@ADI", beldeAdi));
        // Names are compared case-insensitively through UPPER among the firm's active rows,
        // skipping the record being edited, so saving a belde under its own name passes.
        if (Convert.ToInt32(adet) > 0) throw new Exception("“" + beldeAdi + "” adında bir belde zaten var.");

        if (id <= 0)
        {
            // The new BELDEID comes back from the SCOPE_IDENTITY select at the end of the batch.
            // SUBEID and the ADD_ fields are written only on insert.
            object yeni = SpHelper.Skaler(@"INSERT INTO T_BELDE (FIRMAID, SUBEID, BELDEADI, BOLGEID, ARACFIYATI, KISIFIYATI, DVZ,
                                        UZAKLIK, BELDESIRANO, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @ADI, @BOLGE, @ARAC, @KISI, @DVZ, @UZAK, @SIRA, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@ADI", beldeAdi), ("@BOLGE", bolgeId),
                ("@ARAC", aracFiyati), ("@KISI", kisiFiyati), ("@DVZ", dvz),
                ("@UZAK", uzaklik), ("@SIRA", beldeSiraNo), ("@U", UserId));
            id = Convert.ToInt32(yeni);

            LogServis.Ekle("T_BELDE", id, "Tur Beldesi Eklendi \\ " + beldeAdi);
        }
        else
        {
            // Izle is called before the UPDATE and DuzeltLogla after it; keep that order.
            LogIzleme eski = LogServis.Izle("T_BELDE", "BELDEID", id);
            SpHelper.SorguCalistir(@"UPDATE T_BELDE SET BELDEADI=@ADI, BOLGEID=@BOLGE, ARACFIYATI=@ARAC, KISIFIYATI=@KISI,
                         DVZ=@DVZ, UZAKLIK=@UZAK, BELDESIRANO=@SIRA, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE BELDEID=@ID AND FIRMAID=@F",
                ("@ADI", beldeAdi), ("@BOLGE", bolgeId), ("@ARAC", aracFiyati), ("@KISI", kisiFiyati),
                ("@DVZ", dvz), ("@UZAK", uzaklik), ("@SIRA", beldeSiraNo), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            eski.DuzeltLogla();
        }
        return id;
    }

    // =================================================================
    // SİL — soft delete
    // =================================================================
    public static void BeldeSil(int id, string beldeAdi)
    {
        // The row is marked deleted with SIL -2 rather than removed. beldeAdi is used only in the
        // log message.
        SpHelper.SorguCalistir(
            "UPDATE T_BELDE SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BELDEID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_BELDE", id, "Tur Beldesi Silindi \\ " + beldeAdi);
    }
}
