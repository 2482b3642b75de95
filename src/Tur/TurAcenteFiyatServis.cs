/*
 * Reads, inserts, updates and deletes T_ACENTAFIYAT rows, each tied to one ACENTALARID and one
 * PROGRAMID. Fiyatlar lists the rows for one ACENTALARID. FiyatKaydet inserts when the id is not
 * positive and updates otherwise. FiyatSil removes the row from the table. Update and delete match
 * on both the row id and ACENTALARID, so a row changes only under the ACENTALARID it belongs to.
 */
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Acenteye özel fiyat servisi: T_ACENTAFIYAT tablosu.
/// </summary>
public static class TurAcenteFiyatServis
{
    /// <summary>
    /// Rows come back ordered by BASLANGIC, and SQL Server sorts rows without a start date first.
    /// The LEFT JOIN keeps rows whose program row is missing, giving them an empty ProgramAdi.
    /// ISNULL turns missing prices into 0 and missing texts into empty strings.
    /// </summary>
    public static List<TurAcenteFiyat> Fiyatlar(int acentaId)
    {
        var liste = new List<TurAcenteFiyat>();
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(
                     @"SELECT f.ACENTAFIYATID, f.ACENTALARID, ISNULL(f.PROGRAMID,0) PROGRAMID, ISNULL(p.PROGRAMADI,'') PROGRAMADI,
                              f.BASLANGIC, f.BITIS, ISNULL(f.KISIFIYAT,0) KISIFIYAT, ISNULL(f.DBLFIYAT,0) DBLFIYAT,
                              ISNULL(f.CCKFIYAT,0) CCKFIYAT, ISNULL(f.EKFIYAT,0) EKFIYAT, ISNULL(f.DOVIZ,'') DOVIZ
                       FROM T_ACENTAFIYAT f WITH (NOLOCK)
                       LEFT JOIN T_PROGRAMLAR p WITH (NOLOCK) ON p.PROGRAMID=f.PROGRAMID
                       WHERE f.ACENTALARID=@ACENTA
                       ORDER BY f.BASLANGIC",
                     ("@ACENTA", acentaId)).Rows)
        {
            liste.Add(new TurAcenteFiyat
            {
                Id = DrUzanti.Tam(r, "ACENTAFIYATID"),
                AcentaId = DrUzanti.Tam(r, "ACENTALARID"),
                ProgramId = DrUzanti.Tam(r, "PROGRAMID"),
                ProgramAdi = DrUzanti.Str(r, "PROGRAMADI"),
                Baslangic = r["BASLANGIC"] is DateTime b ? b : null,
                Bitis = r["BITIS"] is DateTime e ? e : null,
                KisiFiyat = DrUzanti.Ondalik(r, "KISIFIYAT"),
                DblFiyat = DrUzanti.Ondalik(r, "DBLFIYAT"),
                CckFiyat = DrUzanti.Ondalik(r, "CCKFIYAT"),
                EkFiyat = DrUzanti.Ondalik(r, "EKFIYAT"),
                Doviz = DrUzanti.Str(r, "DOVIZ"),
            });
        }
        return liste;
    }

    public static int FiyatKaydet(int id, int acentaId, int programId, DateTime? baslangic, DateTime? bitis,
        decimal kisiFiyat, decimal dblFiyat, decimal cckFiyat, decimal ekFiyat, string doviz)
    {
        // This throws before any database call. acentaId and the prices are not checked, so a 0 is
        // stored as given.
        if (programId <= 0) throw new Exception("Program seçiniz.");
        if (id <= 0)
        {
            // INSERT and SELECT SCOPE_IDENTITY run in one batch, so the returned value is the
            // identity of this insert.
            return Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO T_ACENTAFIYAT (ACENTALARID, PROGRAMID, BASLANGIC, BITIS, KISIFIYAT, DBLFIYAT, CCKFIYAT, EKFIYAT, DOVIZ)
                  VALUES (@ACENTA, @PROGRAM, @BAS, @BIT, @KISI, @DBL, @CCK, @EK, @DVZ);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@ACENTA", acentaId), ("@PROGRAM", programId),
                ("@BAS", baslangic ?? (object)DBNull.Value), ("@BIT", bitis ?? (object)DBNull.Value),
                ("@KISI", kisiFiyat), ("@DBL", dblFiyat), ("@CCK", cckFiyat), ("@EK", ekFiyat), ("@DVZ", doviz)));
        }
        SpHelper.SorguCalistir(
            @"UPDATE T_ACENTAFIYAT SET PROGRAMID=@PROGRAM, BASLANGIC=@BAS, BITIS=@BIT, KISIFIYAT=@KISI,
                     DBLFIYAT=@DBL, CCKFIYAT=@CCK, EKFIYAT=@EK, DOVIZ=@DVZ
              WHERE ACENTAFIYATID=@ID AND ACENTALARID=@ACENTA",
            ("@PROGRAM", programId),
            ("@BAS", baslangic ?? (object)DBNull.Value), ("@BIT", bitis ?? (object)DBNull.Value),
            ("@KISI", kisiFiyat), ("@DBL", dblFiyat), ("@CCK", cckFiyat), ("@EK", ekFiyat), ("@DVZ", doviz),
            ("@ID", id), ("@ACENTA", acentaId));
        // The passed id is returned even when the WHERE matched no row.
        return id;
    }

    public static void FiyatSil(int id, int acentaId)
        => SpHelper.SorguCalistir("DELETE FROM T_ACENTAFIYAT WHERE ACENTAFIYATID=@ID AND ACENTALARID=@ACENTA",
            ("@ID", id), ("@ACENTA", acentaId));
}
