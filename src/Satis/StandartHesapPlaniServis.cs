/*
 * Copies the shared template chart of accounts (MUH_HESAP rows with FIRMAID=-1, read over the
 * central connection) into the session firm's database, but only while that firm has no accounts.
 * Olustur first checks emptiness through MevcutHesapSayisi and loads the template into a
 * DataTable. It then bulk-copies the rows into a temp table and, in one transaction, re-checks
 * emptiness under lock, inserts the rows, sets the UCHESAP flags and fills missing account types
 * by code prefix. If an exception occurs before the commit, none of the firm's rows are kept.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using static ElmeMex.Masaustu.Data.DbBaglanti;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Standart hesap planı oluşturma: şablon ("-1") hesap planını bu firmaya klonlar.
/// Yalnız firmanın hesap planı boş iken çalışır.
/// </summary>
public static class StandartHesapPlaniServis
{
    /// <summary>0 = firmanın hesap planı boş (oluşturmak serbest); >0 = dolu.</summary>
    public static int MevcutHesapSayisi() => Convert.ToInt32(SpHelper.Skaler(
        "SELECT COUNT(*) FROM MUH_HESAP WITH (NOLOCK) WHERE FIRMAID=@F",
        ("@F", Oturum.Kullanici.FirmaId)));

    /// <summary>Standart hesap planını oluşturur; eklenen hesap sayısını döner.</summary>
    public static int Olustur()
    {
        // The session user supplies the firm, branch and user ids bound as @F, @S and @U in the
        // statements below.
        var k = Oturum.Kullanici;

        // Yalnız firma hesap planı BOŞ iken oluşturulur.
        if (MevcutHesapSayisi() > 0)
            throw new Exception("Bu firmanın hesap planı dolu — standart hesap planı yalnız boş hesap planına oluşturulabilir.");

        // Şablon (FIRMAID=-1: ortak/standart hesap planı)
        var sablon = SpHelper.SorguTablo(MerkezDizesi(),
            @"SELECT HESAPTIPID, KODU, ACIKLAMA, FAALIYETICI FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=-1 AND ISNULL(SIL,0)=0 AND ISNULL(KODU,'')<>''");
        // An empty template throws before the firm database is opened, so nothing is created.
        if (sablon.Rows.Count == 0)
            throw new Exception("Merkezde standart hesap planı şablonu (MUH_HESAP FIRMAID=-1) bulunamadı.");

        // The bulk copy and every statement share this connection and transaction; the temp table
        // exists only on this connection, and disposing an uncommitted transaction rolls back
        // everything.
        using var bag = Ac(Oturum.Dize);
        using var tr = bag.BeginTransaction();
        // Binds @F, @S and @U to every command whether or not its SQL uses them, with a 300-second
        // timeout; an error raised in SQL, such as the severity-16 RAISERROR of the locked
        // re-check, surfaces here as an exception.
        void cam(string sql)
        {
            using var c = new SqlCommand(sql, bag, tr);
            c.CommandTimeout = 300;
            c.Parameters.AddWithValue("@F", k.FirmaId);
            c.Parameters.AddWithValue("@S", k.SubeId);
            c.Parameters.AddWithValue("@U", k.NovaUserId);
            c.ExecuteNonQuery();
        }
        // The template comes from another connection string, so it is staged here where
        // INSERT…SELECT can read it; KODU is NOT NULL, which the template query's non-empty KODU
        // filter satisfies.
        cam("CREATE TABLE #STDHESAP (HESAPTIPID INT NULL, KODU NVARCHAR(50) NOT NULL,\n" +
            "                                          ACIKLAMA NVARCHAR(200) NULL, FAALIYETICI INT NULL)");
        using (var bcp = new SqlBulkCopy(bag, SqlBulkCopyOptions.Default, tr)
                         { DestinationTableName = "#STDHESAP", BulkCopyTimeout = 300 })
        {
            // Mapping by name puts the four DataTable columns into the same-named temp-table
            // columns.
            foreach (DataColumn c in sablon.Columns) bcp.ColumnMappings.Add(c.ColumnName, c.ColumnName);
            bcp.WriteToServer(sablon);
        }
        // Yarış koruması: bu arada hesap eklendiyse ekleme yapma
        cam("IF EXISTS (SELECT 1 FROM MUH_HESAP WITH (UPDLOCK, HOLDLOCK) WHERE FIRMAID=@F)\n" +
            "                       RAISERROR('Bu firmanın hesap planı dolu — standart hesap planı oluşturulamaz.',16,1)");
        // The UCHESAP 0 written here is recomputed by the next statement: all rows become 1, then
        // 0 for codes of at most two characters and for codes that have a "code." child; e.g. 120
        // with 120.01 ends at 0, 120.01 alone at 1.
        cam("INSERT INTO MUH_HESAP (FIRMAID, SUBEID, HESAPTIPID, KODU, ACIKLAMA, FAALIYETICI, UCHESAP, SEVIYE,\n" +
            "                                         ADD_DATE, ADD_USERID, SIL)\n" +
            "                   SELECT @F, @S, HESAPTIPID, KODU, ACIKLAMA, FAALIYETICI, 0, 1, GETDATE(), @U, 0 FROM #STDHESAP");
        // 1-2 haneli kodlar ve alt hesabı olan hesaplar üst hesap (UCHESAP=0).
        cam("UPDATE MUH_HESAP SET UCHESAP=1 WHERE FIRMAID=@F;\n" +
            "                   UPDATE MUH_HESAP SET UCHESAP=0 WHERE LEN(KODU)<=2 AND FIRMAID=@F;\n" +
            "                   UPDATE H SET UCHESAP=0 FROM MUH_HESAP H\n" +
            "                     INNER JOIN MUH_HESAP H2 ON H2.KODU LIKE H.KODU+'.%' AND H.FIRMAID=@F AND H2.FIRMAID=@F;");
        // Şablonda HESAPTIPID boş gelen hesaplara kod bazlı hesap tipi atanır.
        cam("UPDATE MUH_HESAP SET HESAPTIPID = CASE\n" +
            "                       WHEN KODU LIKE '780%' OR KODU LIKE '770%' OR KODU LIKE '760%' OR KODU LIKE '740%'\n" +
            "                         OR KODU LIKE '730%' OR KODU LIKE '720%' OR KODU LIKE '710%' THEN 7\n" +
            "                       WHEN KODU LIKE '600%' THEN 6\n" +
            "                       WHEN KODU LIKE '335%' THEN 335\n" +
            "                       WHEN KODU LIKE '331%' THEN 331\n" +
            "                       WHEN KODU LIKE '320%' THEN 320\n" +
            "                       WHEN KODU LIKE '150%' THEN 150\n" +
            "                       WHEN KODU LIKE '120%' THEN 120\n" +
            "                       WHEN KODU LIKE '108%' THEN 102\n" +
            "                       WHEN KODU LIKE '103%' THEN 103\n" +
            "                       WHEN KODU LIKE '102%' THEN 102\n" +
            "                       WHEN KODU LIKE '101%' THEN 101\n" +
            "                       WHEN KODU LIKE '100%' THEN 100 END\n" +
            "                   WHERE FIRMAID=@F AND HESAPTIPID IS NULL\n" +
            "                     AND (KODU LIKE '7[1-8]0%' OR KODU LIKE '600%' OR KODU LIKE '335%' OR KODU LIKE '331%'\n" +
            "                       OR KODU LIKE '320%' OR KODU LIKE '150%' OR KODU LIKE '120%' OR KODU LIKE '10[0-38]%')");
        cam("DROP TABLE #STDHESAP");
        tr.Commit();
        LogServis.Yaz("MUH_HESAP", "EKLE", $"Standart Hesap Planı Oluşturuldu \\ {sablon.Rows.Count} hesap", 0);
        // The logged and returned count is the template row count, which equals the rows inserted
        // because the INSERT copies the whole temp table.
        return sablon.Rows.Count;
    }
}
