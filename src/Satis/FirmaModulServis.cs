/*
 * Works out which database holds a firm's module settings, reads and rewrites its active-module
 * rows there, and copies those rows, the EKRANLAR screen catalogue and the shared bank list into a
 * local database. HedefDize picks the target from the firm's FIRMALAR row in the central database.
 * Getir and Guncelle both go through HedefDize, so values that are written are read back from the
 * same place. YereleSenkron runs the module copy, the catalogue copy and the bank copy in separate
 * try blocks, so a failing step does not stop the later ones.
 */
using System.Data;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;
public static class FirmaModulServis
{
    /// <summary>
    /// Expression-bodied, so DbBaglanti.MerkezDizesi is called again on every access.
    /// </summary>
    private static string Merkez => DbBaglanti.MerkezDizesi();

    /// <summary>
    /// Köprüsüz firmada (DBTURU=1 ve YERELSQL boş) FIRMALAR kaydındaki YERELSQLDB veritabanının dizesini,
    /// aksi hâlde merkez dizesini döner.
    /// </summary>
    public static string HedefDize(int firmaId)
    {
        try
        {
            var t = SpHelper.SorguTablo(Merkez, "SELECT DBTURU, YERELSQL, YERELSQLDB FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID=@F",
                ("@F", firmaId));
            if (t.Rows.Count > 0)
            {
                var dr = t.Rows[0];
                // Example: DBTURU=1, YERELSQL="  " and YERELSQLDB="X" give MerkezDizesi("X"). If
                // YERELSQLDB is blank, the central string is used.
                if (DrUzanti.Bool(dr, "DBTURU") && DrUzanti.Str(dr, "YERELSQL").Trim().Length == 0)
                {
                    string hedefDb = DrUzanti.Str(dr, "YERELSQLDB").Trim();
                    if (hedefDb.Length > 0) return DbBaglanti.MerkezDizesi(hedefDb);
                }
            }
        }
        catch { /* FIRMALAR okunamazsa merkez kullanılır */ }
        // Reached when there is no row, a condition fails, the database name is blank, or the
        // query throws.
        return Merkez;
    }

    public static HashSet<int> Getir(int firmaId)
    {
        var aktifHedef = HedefDize(firmaId);
        // A NULL AKTIF counts as inactive, and duplicate EKRANID rows collapse into one set entry.
        var aktif = SpHelper.SorguTablo(aktifHedef,
            "SELECT EKRANID FROM FIRMAMODUL WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(AKTIF,0)=1", ("@F", firmaId))
            .Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["EKRANID"])).ToHashSet();
        return aktif;
    }

    public static void Guncelle(int firmaId, IEnumerable<int> aktifEkranIdler)
    {
        // Uses the same target as Getir, so a later Getir returns what was written here.
        YazDizeye(HedefDize(firmaId), firmaId, aktifEkranIdler);
    }

    /// <summary>
    /// Firmanın aktif modüllerini, EKRANLAR kataloğunu ve merkez banka listesini yerel dizeye aktarır.
    /// Her adımın hatası yutulur.
    /// </summary>
    public static void YereleSenkron(int firmaId, string yerelDize, bool ekranFirmaIdYaz = false)
    {
        try
        {
            // Reads from the firm's own target, not from yerelDize. If that read throws, no module
            // rows are written locally.
            var aktif = Getir(firmaId);
            YazDizeye(yerelDize, firmaId, aktif);
        }
        catch { }

        // When ekranFirmaIdYaz is true, the copied EKRANLAR rows get this firm's id in FIRMAID.
        try { EkranlarSenkron(Merkez, yerelDize, ekranFirmaIdYaz ? firmaId : null); } catch { }
        try { BankaListesiSenkron(Merkez, yerelDize); } catch { }
    }

    /// <summary>Merkez banka listesinden (FIRMAID=-1) yerelde adı bulunmayanları yerele ekler.</summary>
    private static void BankaListesiSenkron(string merkezDize, string yerelDize)
    {
        var merkez = SpHelper.SorguTablo(merkezDize,
            @"SELECT ISNULL(BANKAKODU,'') BANKAKODU, LTRIM(RTRIM(ISNULL(BANKAADI,''))) BANKAADI,
                     ISNULL(BANKAUNVAN,'') BANKAUNVAN
              FROM MUH_BANKATANIM WITH (NOLOCK) WHERE FIRMAID=-1 AND ISNULL(SIL,0)=0");
        if (merkez.Rows.Count == 0) return;
        // Names are trimmed in SQL and compared case-insensitively. Add both checks a name and
        // records it, so "abc" and "ABC" in the central list lead to one insert.
        var yerel = new HashSet<string>(
            SpHelper.SorguTablo(yerelDize, "SELECT LTRIM(RTRIM(ISNULL(BANKAADI,''))) BANKAADI FROM MUH_BANKATANIM WITH (NOLOCK) WHERE FIRMAID=-1")
                    .Rows.Cast<DataRow>().Select(r => DrUzanti.Str(r, "BANKAADI")), StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in merkez.Rows)
        {
            string ad = DrUzanti.Str(r, "BANKAADI"); if (ad.Length == 0) continue;
            if (!yerel.Add(ad)) continue;
            SpHelper.SorguCalistir(yerelDize,
                @"INSERT INTO MUH_BANKATANIM (FIRMAID, SUBEID, BANKAKODU, BANKAADI, BANKAUNVAN, SIL, ADD_DATE)
                  VALUES (-1, 0, @K, @A, @U, 0, GETDATE())",
                ("@K", DrUzanti.Str(r, "BANKAKODU")), ("@A", ad), ("@U", DrUzanti.Str(r, "BANKAUNVAN")));
        }
    }

    /// <summary>Merkez EKRANLAR'ı iki tarafta ortak olan kolonlar üzerinden yerele aktarır:
    /// yerelde olmayan EKRANID eklenir (gerekirse IDENTITY_INSERT ile), farklı olan güncellenir,
    /// merkezde olmayan yerelden silinir. hedefFirmaId verilirse FIRMAID kolonu bu değerle yazılır.</summary>
    private static void EkranlarSenkron(string merkezDize, string yerelDize, int? hedefFirmaId = null)
    {
        // TOP 0 returns only the schema, so each side's column names are read without any rows.
        var merkezKol = SpHelper.SorguTablo(merkezDize, "SELECT TOP 0 * FROM EKRANLAR").Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        var yerelKol = SpHelper.SorguTablo(yerelDize, "SELECT TOP 0 * FROM EKRANLAR").Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        // Only columns present on both sides are copied, so an extra column on either side is
        // ignored.
        var ortak = merkezKol.Intersect(yerelKol, StringComparer.OrdinalIgnoreCase).ToList();
        if (ortak.Count == 0) return;
        string sel = string.Join(",", ortak.Select(k => "[" + k + "]"));
        var dt = SpHelper.SorguTablo(merkezDize, $"SELECT {sel} FROM EKRANLAR WITH (NOLOCK)");
        var yerelTablo = SpHelper.SorguTablo(yerelDize, $"SELECT {sel} FROM EKRANLAR WITH (NOLOCK)");
        // Applies only when FIRMAID is a common column. ReadOnly is cleared before the write, and
        // the value is converted to the column's type.
        if (hedefFirmaId.HasValue && ortak.FirstOrDefault(k => k.Equals("FIRMAID", StringComparison.OrdinalIgnoreCase)) is { } fcol)
        {
            dt.Columns[fcol].ReadOnly = false;
            foreach (DataRow r in dt.Rows) r[fcol] = Convert.ChangeType(hedefFirmaId.Value, dt.Columns[fcol].DataType);
        }
        // First throws if EKRANID is not common to both tables; in YereleSenkron that exception is
        // swallowed by its catch.
        string idKolon = ortak.First(k => k.Equals("EKRANID", StringComparison.OrdinalIgnoreCase));
        // ToDictionary throws if the local table repeats an EKRANID.
        var yerelMap = yerelTablo.Rows.Cast<DataRow>()
            .ToDictionary(r => Convert.ToInt32(r[idKolon]));
        object xp = SpHelper.SorguTablo(yerelDize,
            "SELECT COLUMNPROPERTY(OBJECT_ID('EKRANLAR'),'EKRANID','IsIdentity') AS IDN").Rows[0]["IDN"];
        // True only when COLUMNPROPERTY returns the int 1. A NULL result, for example a missing
        // column, gives false.
        bool identity = xp is int xi && xi == 1;
        var kolonlar = ortak.Where(k => !k.Equals(idKolon, StringComparison.OrdinalIgnoreCase)).ToList();
        string servisAdj = string.Join(",", ortak.Select(k => "@" + k));
        // IDENTITY_INSERT is switched on and off in the same batch so the central EKRANID values
        // can be inserted explicitly.
        var insSql = (identity ? $"SET IDENTITY_INSERT EKRANLAR ON; " : "") +
            $"INSERT INTO EKRANLAR ({sel}) VALUES ({servisAdj})" + (identity ? "; SET IDENTITY_INSERT EKRANLAR OFF;" : "");
        var updSql = $"UPDATE EKRANLAR SET {string.Join(",", kolonlar.Select(k => "[" + k + "]=@" + k))} WHERE [{idKolon}]=@{idKolon}";
        foreach (DataRow r in dt.Rows)
        {
            int id = Convert.ToInt32(r[idKolon]);
            var args = ortak.Select(k => ("@" + k, r[k])).ToArray();
            if (!yerelMap.TryGetValue(id, out var er)) { SpHelper.SorguCalistir(yerelDize, insSql, args); continue; }
            // Boxed values are compared with Equals, so DBNull matches DBNull. The kolonlar check
            // avoids an empty SET list when EKRANID is the only common column.
            if (ortak.Any(k => !Equals(r[k], er[k])) && kolonlar.Count > 0) SpHelper.SorguCalistir(yerelDize, updSql, args);
        }
        // Merkezde bulunmayan EKRANID'ler yerelden silinir.
        foreach (var eksik in yerelMap.Keys.Where(i => !dt.Rows.Cast<DataRow>().Any(r => Convert.ToInt32(r[idKolon]) == i)))
            try { SpHelper.SorguCalistir(yerelDize, $"DELETE FROM EKRANLAR WHERE [{idKolon}]=@ID", ("@ID", eksik)); } catch { }
    }

    /// <summary>Ana modüllere ait FIRMAMODUL satırlarını silip aktif olanları AKTIF=1 olarak yeniden yazar.</summary>
    private static void YazDizeye(string dize, int firmaId, IEnumerable<int> aktifEkranIdler)
    {
        // Only rows for catalogue screens are deleted, so rows for other screens stay. Intersect
        // also drops duplicates. Example: catalogue {10,20} and input {20,30,20} delete rows 10
        // and 20, then insert 20 only.
        var anaEkranlar = AnaModulKatalogu.Moduller.Select(m => m.Item1).ToList();
        var aktif = aktifEkranIdler.Intersect(anaEkranlar).ToList();
        string ids = string.Join(",", anaEkranlar);
        SpHelper.SorguCalistir(dize, $"DELETE FROM FIRMAMODUL WHERE FIRMAID=@F AND EKRANID IN ({ids})", ("@F", firmaId));
        foreach (int id in aktif)
            SpHelper.SorguCalistir(dize, "INSERT INTO FIRMAMODUL (FIRMAID, EKRANID, AKTIF) VALUES (@F, @E, 1)", ("@F", firmaId), ("@E", id));
    }
}
