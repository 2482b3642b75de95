/*
 * Computes a per-stock cost under one of three methods (last purchase price, weighted average,
 * FIFO) from every stock-affecting row of invoices, depot slips, consumption slips and
 * vehicle-intake parts, all gathered by one unioned query. Each stock's movements are replayed in
 * order, and the result is bulk-written as a per-movement ledger plus a per-stock summary for the
 * session's company. Hesapla stores a checksum and row count per stock, so a later run recomputes
 * only stocks whose movements or method changed. It works in chunks of 200, each in its own
 * transaction. Motor holds the pure calculation. The report methods read the written ledger back,
 * taking the latest row per stock by date and sequence.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using System.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Stok maliyeti hesaplama motoru: stok hareketlerinden SON ALIŞ / ORTALAMA / FIFO yöntemiyle
/// maliyet hesaplar. Sonuç STOKMALIYET / STOKMALIYETHAREKET tablolarına (FIRMAID bazlı) yazılır.
/// </summary>
public static class MaliyetServis
{
    /// <summary>
    /// Seconds, used for every SqlCommand timeout and for the bulk copy timeout in this class.
    /// </summary>
    private const int Zaman = 600; // hesaplama uzun sürebilir

    /// <summary>
    /// Read from the session on every access rather than cached, so every query here depends on a
    /// logged-in user.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>Aktif maliyet yöntemi (Parametreler → Satış / POS → Maliyet Yöntemi).</summary>
    public static MaliyetYontemi Yontem
    {
        get
        {
            // The parameter text is trimmed and upper-cased before matching, so " fifo " selects
            // FIFO; an empty, missing or unrecognized value falls through to last purchase price.
            var pYontem = ParamServis.Metin("Maliyet Yöntemi", "").Trim().ToUpperInvariant();
            return pYontem switch
            {
                "ORTALAMA" => MaliyetYontemi.Ortalama,
                "FIFO"     => MaliyetYontemi.Fifo,
                _          => MaliyetYontemi.SonAlis,
            };
        }
    }

    /// <summary>
    /// Display name, used in the log entry that Hesapla writes.
    /// </summary>
    public static string YontemAdi(MaliyetYontemi y) => y switch
    {
        MaliyetYontemi.Ortalama => "Ağırlıklı Ortalama",
        MaliyetYontemi.Fifo     => "FIFO",
        _                       => "Son Alış Fiyatı",
    };

    /// <summary>
    /// Code stored in STOKMALIYET.YONTEM; Hesapla compares it with the stored code, so switching
    /// the active method makes every stock differ and be recomputed.
    /// </summary>
    private static string YontemKodu(MaliyetYontemi y) => y switch
    {
        MaliyetYontemi.Ortalama => "ORTALAMA",
        MaliyetYontemi.Fifo     => "FIFO",
        _                       => "SONALIS",
    };

    // ==========================================================
    // HAREKET KAYNAĞI
    // ==========================================================

    /// <summary>Stoğu etkileyen TÜM finansal hareketler (faturalar + depo + tüketim + araç kabul).</summary>
    private const string HareketSql = @"
SELECT FI.STOKID, CAST(F.TARIH AS DATE) TARIH, ISNULL(F.ADD_DATE, F.TARIH) ZAMAN, 'FT' KAYNAK, FI.FATISLID SATIRID,
       ISNULL(F.TUR,-1) * ISNULL(FI.ADET,0) MIKTAR,
       CASE WHEN ISNULL(F.TUR,-1) = 1 AND F.FISTURID NOT IN (53,63) THEN NULLIF(
            ISNULL(FI.BFIYAT,0) * (100-ISNULL(FI.SATIRIND,0))/100 * (100-ISNULL(FI.SATIRIND2,0))/100 * (100-ISNULL(FI.SATIRIND3,0))/100
            * (100-ISNULL(F.INDORAN1,0))/100 * (100+ISNULL(F.EKORAN1,0))/100
            * (100-ISNULL(F.INDORAN2,0))/100 * (100+ISNULL(F.EKORAN2,0))/100
            * (100-ISNULL(F.INDORAN3,0))/100 * (100+ISNULL(F.EKORAN3,0))/100, 0) END FIYAT
FROM FATISL FI WITH (NOLOCK)
INNER JOIN FATURA F WITH (NOLOCK) ON F.FATID = FI.FATID
WHERE F.FIRMAID = @F AND F.FISTURID > 50 AND ISNULL(F.SIL,0) = 0 AND ISNULL(FI.SILINDI,0) = 0
  AND ISNULL(FI.ISLREFID,0) = 0 AND ISNULL(F.FARKFATURASI,0) = 0 AND FI.STOKID > 0 AND ISNULL(FI.ADET,0) <> 0 {S1}
UNION ALL
SELECT DFI.STOKID, CAST(DF.TARIH AS DATE), ISNULL(DF.ADD_DATE, DF.TARIH), 'DF', DFI.DEPOFISISLID,
       CASE WHEN ISNULL(DF.GDEPOID,0) > 0 THEN 1 ELSE -1 END * ISNULL(DFI.MIKTAR,0),
       CASE WHEN ISNULL(DF.GDEPOID,0) > 0 AND ISNULL(DFI.MIKTAR,0) > 0 THEN NULLIF(ISNULL(DFI.BFIYAT,0),0) END
FROM DEPOFISISL DFI WITH (NOLOCK)
INNER JOIN DEPOFIS DF WITH (NOLOCK) ON DF.DEPOFISID = DFI.DEPOFISID
WHERE DF.FIRMAID = @F AND ISNULL(DF.SIL,0) = 0 AND DFI.STOKID > 0 AND ISNULL(DFI.MIKTAR,0) <> 0
  AND ((ISNULL(DF.GDEPOID,0) > 0 AND ISNULL(DF.CDEPOID,0) = 0) OR (ISNULL(DF.GDEPOID,0) = 0 AND ISNULL(DF.CDEPOID,0) > 0)) {S2}
UNION ALL
SELECT DFI.STOKID, CAST(DF.TARIH AS DATE), ISNULL(DF.ADD_DATE, DF.TARIH), 'DO', DFI.DEPOFISISLID,
       -ISNULL(DFI.MIKTAR,0), CAST(NULL AS FLOAT)
FROM DEPOFISISL DFI WITH (NOLOCK)
INNER JOIN DEPOFIS DF WITH (NOLOCK) ON DF.DEPOFISID = DFI.DEPOFISID
WHERE DF.FIRMAID = @F AND ISNULL(DF.SIL,0) = 0 AND DFI.STOKID > 0 AND ISNULL(DFI.MIKTAR,0) <> 0
  AND ISNULL(DF.GDEPOID,0) > 0 AND ISNULL(DFI.OTOTUKETISL,0) = 1 {S2}
UNION ALL
SELECT DFI.STOKID, CAST(DF.TARIH AS DATE), ISNULL(DF.ADD_DATE, DF.TARIH), 'TF', DFI.DEPOFISISLID,
       CASE WHEN ISNULL(DF.GDEPOID,0) > 0 THEN 1 ELSE -1 END * ISNULL(DFI.MIKTAR,0),
       CAST(NULL AS FLOAT)
FROM TUKETIMFISISL DFI WITH (NOLOCK)
INNER JOIN TUKETIMFIS DF WITH (NOLOCK) ON DF.DEPOFISID = DFI.DEPOFISID
WHERE DF.FIRMAID = @F AND ISNULL(DF.SIL,0) = 0 AND ISNULL(DFI.SILINDI,0) = 0 AND DFI.STOKID > 0 AND ISNULL(DFI.MIKTAR,0) <> 0 AND ISNULL(DF.ACIKLAMA,'') <> 'BEKLEME'
  AND ((ISNULL(DF.GDEPOID,0) > 0 AND ISNULL(DF.CDEPOID,0) = 0) OR (ISNULL(DF.GDEPOID,0) = 0 AND ISNULL(DF.CDEPOID,0) > 0)) {S3}
UNION ALL
SELECT DFI.STOKID, CAST(DF.TARIH AS DATE), DF.TARIH, 'AK', DFI.ARACKABULPARCAID,
       -ISNULL(DFI.MIKTAR,0), CAST(NULL AS FLOAT)
FROM ARACKABULPARCA DFI WITH (NOLOCK)
INNER JOIN ARACKABUL DF WITH (NOLOCK) ON DF.ARACKABULID = DFI.ARACKABULID
WHERE DF.FIRMAID = @F AND ISNULL(DF.SIL,0) = 0 AND ISNULL(DF.FATID,0) = 0 AND DFI.STOKID > 0 AND ISNULL(DFI.MIKTAR,0) <> 0 {S3}";

    /// <summary>
    /// Each unioned branch produces STOKID, TARIH, ZAMAN, KAYNAK, SATIRID, a signed MIKTAR and a
    /// FIYAT set only on priced incoming rows. The same filter fills every placeholder, with #
    /// replaced by that branch's line-table stock column; " AND # IN (5,7)" becomes " AND FI.STOKID
    /// IN (5,7)" in the invoice branch. An empty filter selects every stock of the company. Invoice
    /// prices apply three line discounts and three header discount/surcharge pairs
    /// multiplicatively, e.g. BFIYAT 100, SATIRIND 10, INDORAN1 5 gives 100 × 0.90 × 0.95 = 85.5,
    /// and a zero price becomes NULL.
    /// </summary>
    private static string HareketSorgusu(string filtre)
        => HareketSql.Replace("{S1}", filtre.Replace("#", "FI.STOKID"))
                     .Replace("{S2}", filtre.Replace("#", "DFI.STOKID"))
                     .Replace("{S3}", filtre.Replace("#", "DFI.STOKID"));

    /// <summary>
    /// Fills and returns a table from a parameterized query on the given connection and optional
    /// transaction; Hesapla passes null, so its reads run outside the chunk write transactions.
    /// </summary>
    private static DataTable Sorgu(SqlConnection con, SqlTransaction? tran, string sql, params (string, object)[] pars)
    {
        using var cmd = new SqlCommand(sql, con, tran) { CommandTimeout = Zaman };
        foreach (var (f, v) in pars) cmd.Parameters.AddWithValue(f, v);
        var t = new DataTable();
        using var da = new SqlDataAdapter(cmd);
        da.Fill(t);
        return t;
    }

    // ==========================================================
    // HESAPLA
    // ==========================================================

    /// <summary>
    /// Maliyeti hesapla ve kaydet. <paramref name="tumu"/> false ise yalnız imzası değişen/yeni
    /// stoklar yeniden hesaplanır; true ise hepsi. İlerleme (işlenen, toplam) callback'e gider.
    /// </summary>
    public static int Hesapla(bool tumu = false, Action<int, int>? ilerleme = null)
    {
        // Method, its code and the company are read once, so every chunk of this run writes the
        // same values.
        var yontem = Yontem;
        string yKod = YontemKodu(yontem);
        int firmaId = FirmaId;

        // One connection serves the whole run; reads, the orphan deletes and each chunk's
        // transaction all use it.
        using var con = DbBaglanti.Ac(Oturum.Dize);

        // 1) Toplu imza ön kontrolü
        var imzaDt = Sorgu(con, null,
            @"SELECT X.STOKID, COUNT(*) ADET,
                      CAST(CHECKSUM_AGG(CHECKSUM(X.KAYNAK, X.SATIRID, X.TARIH, X.MIKTAR, X.FIYAT)) AS BIGINT) IMZA
               FROM (" + HareketSorgusu("") + ") X GROUP BY X.STOKID",
            ("@F", firmaId));
        // Maps each stock to the checksum of all its movement fields plus its row count. A NULL
        // aggregate is stored as 0. The count is compared as well, so an added or removed row is
        // still detected even if the checksum stays the same.
        var guncelImza = new Dictionary<int, (long imza, int adet)>();
        foreach (DataRow r in imzaDt.Rows)
            guncelImza[r.Tam("STOKID", 0)] = (Convert.ToInt64(r["IMZA"] == DBNull.Value ? 0L : r["IMZA"]), r.Tam("ADET", 0));

        // Summary from the last computation: method code, signature and movement count per stock.
        var ozetDt = Sorgu(con, null,
            "SELECT STOKID, YONTEM, IMZA, HAREKETSAY FROM STOKMALIYET WHERE FIRMAID=@F", ("@F", firmaId));
        var kayitli = new Dictionary<int, (string y, long imza, int adet)>();
        foreach (DataRow r in ozetDt.Rows)
            kayitli[r.Tam("STOKID", 0)] = (r.Str("YONTEM", ""), Convert.ToInt64(r["IMZA"]), r.Tam("HAREKETSAY", 0));

        // A stock is recomputed when all are requested, when it has no summary, or when its method
        // code, checksum or count differs. Only stocks that currently have movements can be
        // targets, because the candidates come from guncelImza.
        var hedef = guncelImza
            .Where(g => tumu || !kayitli.TryGetValue(g.Key, out var k) || k.y != yKod || k.imza != g.Value.imza || k.adet != g.Value.adet)
            .Select(g => g.Key).ToList();

        // İşlemi bitmiş stoklar: stok kartında hareket kalmadıysa maliyet satırlarını sil
        var silinecek = kayitli.Keys.Where(id => !guncelImza.ContainsKey(id)).ToList();
        // Stocks that have a stored summary but no movements left lose both ledger and summary
        // rows. The deletes run in chunks of 500 integer ids and outside any transaction.
        if (silinecek.Count > 0)
        {
            foreach (var parca in Parcala(silinecek, 500))
            {
                var ids = string.Join(",", parca);
                using var del = new SqlCommand($@"DELETE FROM STOKMALIYETHAREKET WHERE FIRMAID=@F AND STOKID IN ({ids});
                       DELETE FROM STOKMALIYET WHERE FIRMAID=@F AND STOKID IN ({ids});", con) { CommandTimeout = Zaman };
                del.Parameters.AddWithValue("@F", firmaId);
                del.ExecuteNonQuery();
            }
        }
        // With nothing to recompute the method returns 0 after the cleanup; deleted stocks are
        // never counted in the return value.
        if (hedef.Count == 0) return 0;

        // Running count of recomputed stocks; it is reported after each committed chunk, together
        // with the total number of targets.
        int islenen = 0;
        // Chunks of 200 bound both the IN lists and the number of rows held in memory at a time.
        foreach (var parca in Parcala(hedef, 200))
        {
            var ids = string.Join(",", parca);
            // Loads movements for this chunk's stocks only, using the same query that produced the
            // signatures.
            var hareketDt = Sorgu(con, null,
                HareketSorgusu(" AND # IN (" + ids + ")"), ("@F", firmaId));

            // STOK giriş fiyatı — hareket 1: belgede fiyat yoksa SALISFIYAT ▸ MALIYET
            var basDt = Sorgu(con, null,
                "SELECT STOKID, ISNULL(NULLIF(SALISFIYAT,0), ISNULL(MALIYET,0)) BASLANGIC FROM STOK WITH (NOLOCK) WHERE STOKID IN (" + ids + ")");
            // Baseline price per stock: last purchase price when nonzero, else MALIYET, else 0.
            // Motor starts its last-price variable from it, so it prices unpriced inflows and
            // shortfalls before any priced inflow.
            var baslangicMap = new Dictionary<int, decimal>();
            foreach (DataRow r in basDt.Rows) baslangicMap[r.Tam("STOKID", 0)] = r.Ondalik("BASLANGIC", 0m);

            // ZAMAN falls back to TARIH when it is not a DateTime. A NULL price stays null, which
            // tells Motor to supply a price itself.
            var gruplar = hareketDt.Rows.Cast<DataRow>()
                .Select(r => new Hareket(
                    r.Tam("STOKID", 0),
                    Convert.ToDateTime(r["TARIH"]),
                    r["ZAMAN"] is DateTime dz ? dz : Convert.ToDateTime(r["TARIH"]),
                    r.Str("KAYNAK", ""),
                    r.Tam("SATIRID", 0),
                    r.Ondalik("MIKTAR", 0),
                    r["FIYAT"] == DBNull.Value ? null : Convert.ToDecimal(r["FIYAT"])))
                .GroupBy(h => h.StokId);

            // Column names match the destination tables, because Toplu maps columns by name.
            using var hareketTablo = HareketTablosu();
            using var ozetTablo = OzetTablosu();

            foreach (var grp in gruplar)
            {
                // A stock missing from STOK gets a baseline of 0.
                var (satirlar, sonMiktar, sonDeger, sonBirim) = Motor(grp.ToList(), yontem,
                    baslangicMap.GetValueOrDefault(grp.Key, 0m));

                // Decimals are converted to double to match the DataTable column types.
                foreach (var s in satirlar)
                    hareketTablo.Rows.Add(firmaId, grp.Key, s.Tarih, s.Sira, s.Kaynak, s.SatirId,
                        (double)s.Miktar, (double)s.Birim, (double)s.Tutar, (double)s.KalanMiktar, (double)s.KalanDeger);

                // The summary stores the signature and count read at the start of the run; the
                // next run compares against exactly these values.
                var (imza, adet) = guncelImza[grp.Key];
                ozetTablo.Rows.Add(firmaId, grp.Key, yKod, imza, adet,
                    (double)sonMiktar, (double)sonDeger, (double)sonBirim, DateTime.Now);
            }

            // Delete, bulk insert and the optional STOK update commit together for this chunk. A
            // failure rolls back only this chunk, leaves earlier chunks committed and rethrows.
            using var tran = con.BeginTransaction();
            try
            {
                // Old rows for these stocks are removed first, so the bulk insert does not add a
                // second copy.
                using (var del = new SqlCommand($@"DELETE FROM STOKMALIYETHAREKET WHERE FIRMAID=@F AND STOKID IN ({ids});
                       DELETE FROM STOKMALIYET WHERE FIRMAID=@F AND STOKID IN ({ids});", con, tran) { CommandTimeout = Zaman })
                {
                    del.Parameters.AddWithValue("@F", firmaId);
                    del.ExecuteNonQuery();
                }
                Toplu(con, tran, "STOKMALIYETHAREKET", hareketTablo);
                Toplu(con, tran, "STOKMALIYET", ozetTablo);

                // Son Alış dışında bir yöntem aktifse → STOK.MALIYET = STOKMALIYET.BIRIMMALIYET
                if (yontem != MaliyetYontemi.SonAlis)
                {
                    // Copies the computed unit cost into STOK.MALIYET for this chunk, only where
                    // it is positive. Under last purchase price STOK.MALIYET is left alone.
                    // Because the baseline falls back to MALIYET when SALISFIYAT is 0, this write
                    // can feed later runs.
                    using var up = new SqlCommand(@"UPDATE S SET S.MALIYET = M.BIRIMMALIYET
                           FROM STOK S INNER JOIN STOKMALIYET M ON M.STOKID = S.STOKID AND M.FIRMAID = @F
                           WHERE S.STOKID IN (" + ids + ") AND M.BIRIMMALIYET > 0", con, tran) { CommandTimeout = Zaman };
                    up.Parameters.AddWithValue("@F", firmaId);
                    up.ExecuteNonQuery();
                }

                tran.Commit();
            }
            catch
            {
                // Undoes this chunk's delete and inserts, then rethrows to the caller.
                tran.Rollback();
                throw;
            }

            islenen += parca.Count;
            // Progress is reported as (done, total), both counted in stocks.
            ilerleme?.Invoke(islenen, hedef.Count);
        }

        // A logging failure is swallowed so it cannot fail a computation that has already been
        // committed.
        try { LogServis.Ekle("STOKMALIYET", 0, $"Maliyet Hesaplandı \\ {YontemAdi(yontem)} \\ {islenen} stok{(tumu ? " (tümü)" : "")}"); } catch { }
        return islenen;
    }

    /// <summary>
    /// Yields consecutive sublists of at most boy items; 450 ids with boy 200 give 200, 200 and 50,
    /// and an empty list yields nothing.
    /// </summary>
    private static IEnumerable<List<int>> Parcala(List<int> liste, int boy)
    {
        for (int i = 0; i < liste.Count; i += boy)
            yield return liste.GetRange(i, Math.Min(boy, liste.Count - i));
    }

    /// <summary>
    /// Ledger row layout: signed quantity, unit cost, signed amount, and the running balance
    /// quantity and value after the movement.
    /// </summary>
    private static DataTable HareketTablosu()
    {
        var t = new DataTable();
        t.Columns.Add("FIRMAID", typeof(int));         t.Columns.Add("STOKID", typeof(int));
        t.Columns.Add("TARIH", typeof(DateTime));      t.Columns.Add("SIRA", typeof(int));
        t.Columns.Add("KAYNAK", typeof(string));       t.Columns.Add("SATIRID", typeof(int));
        t.Columns.Add("MIKTAR", typeof(double));       t.Columns.Add("BIRIMMALIYET", typeof(double));
        t.Columns.Add("TUTAR", typeof(double));        t.Columns.Add("KALANMIKTAR", typeof(double));
        t.Columns.Add("KALANDEGER", typeof(double));
        return t;
    }

    /// <summary>
    /// Summary row layout: method code, signature, movement count, final balance, unit cost and the
    /// time of computation.
    /// </summary>
    private static DataTable OzetTablosu()
    {
        var t = new DataTable();
        t.Columns.Add("FIRMAID", typeof(int));         t.Columns.Add("STOKID", typeof(int));
        t.Columns.Add("YONTEM", typeof(string));       t.Columns.Add("IMZA", typeof(long));
        t.Columns.Add("HAREKETSAY", typeof(int));      t.Columns.Add("KALANMIKTAR", typeof(double));
        t.Columns.Add("KALANDEGER", typeof(double));   t.Columns.Add("BIRIMMALIYET", typeof(double));
        t.Columns.Add("HESAPTARIHI", typeof(DateTime));
        return t;
    }

    /// <summary>
    /// Does nothing for an empty table. Each column is mapped by name, so column order in the
    /// destination does not matter, and the copy joins the caller's transaction.
    /// </summary>
    private static void Toplu(SqlConnection con, SqlTransaction tran, string tablo, DataTable t)
    {
        if (t.Rows.Count == 0) return;
        using var bc = new SqlBulkCopy(con, SqlBulkCopyOptions.Default, tran)
        {
            DestinationTableName = "dbo." + tablo,
            BulkCopyTimeout = Zaman,
            BatchSize = 5000,
        };
        foreach (DataColumn c in t.Columns) bc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
        bc.WriteToServer(t);
    }

    // ==========================================================
    // Maliyet motoru (3 yöntem)
    // ==========================================================

    private sealed record Hareket(int StokId, DateTime Tarih, DateTime Zaman, string Kaynak, int SatirId,
                                  decimal Miktar, decimal? Fiyat);
    /// <summary>
    /// One ledger row per movement. Sira preserves Motor's processing order within a day, which the
    /// reports use to find the latest row.
    /// </summary>
    private sealed record MotorSatir(DateTime Tarih, int Sira, string Kaynak, int SatirId,
                                     decimal Miktar, decimal Birim, decimal Tutar, decimal KalanMiktar, decimal KalanDeger);

    /// <summary>Bir stoğun hareketlerini seçilen yöntemle tek geçişte işler.</summary>
    private static (List<MotorSatir> satirlar, decimal sonMiktar, decimal sonDeger, decimal sonBirim)
        Motor(List<Hareket> hareketler, MaliyetYontemi yontem, decimal baslangic)
    {
        // Kronolojik: tarih → girişler (fiyat varsa önce) → zaman → kaynak → satır
        var liste = hareketler.OrderBy(h => h.Tarih)
            .ThenBy(h => h.Miktar > 0 ? (h.Fiyat.HasValue ? 0 : 1) : 2)
            .ThenBy(h => h.Zaman).ThenBy(h => h.Kaynak).ThenBy(h => h.SatirId).ToList();

        var satirlar = new List<MotorSatir>(liste.Count);
        // Running balance. The quantity can go negative when outflows run ahead of inflows.
        decimal miktar = 0, deger = 0;
        // Last known unit price, starting from the baseline; it is the fallback price in all three
        // methods.
        decimal son = baslangic;
        // Current average when the balance is positive, else the last price; 10 units worth 50
        // give 5.
        decimal Birim() => miktar > 0 ? deger / miktar : son;

        // FIFO layers, oldest first. The second field is named deger but holds a unit price, not a
        // value.
        var fifo = new LinkedList<(decimal miktar, decimal deger)>();
        // Sequence number given to every ledger row in sort order.
        int sira = 0;

        foreach (var h in liste)
        {
            decimal birim, tutar;
            if (h.Miktar > 0)
            {
                // The document price wins. Without one, last purchase price uses son, while
                // average and FIFO use the current average. Only priced inflows update son.
                birim = h.Fiyat ?? (yontem == MaliyetYontemi.SonAlis ? son : Birim());
                tutar = h.Miktar * birim;
                if (h.Fiyat.HasValue) son = birim;

                switch (yontem)
                {
                    case MaliyetYontemi.Ortalama:
                        // An inflow that starts from a zero or negative balance resets the value
                        // to new quantity × price: balance −3, receiving 10 at 4 gives quantity 7
                        // and value 28. Otherwise the amount is added.
                        if (miktar <= 0) { miktar += h.Miktar; deger = miktar * birim; } // eksi bakiyeden girişte yeni fiyat geçerli
                        else { miktar += h.Miktar; deger += tutar; }
                        break;
                    case MaliyetYontemi.Fifo:
                        {
                            decimal aski = h.Miktar;
                            // The part of the inflow that covers a negative balance is not
                            // layered: balance −3, receiving 10 at 4 adds one layer of 7 at 4 and
                            // gives quantity 7. The value is the layer sum while the balance is
                            // positive, else quantity × son.
                            if (miktar < 0) aski -= Math.Min(aski, -miktar);
                            miktar += h.Miktar;
                            if (aski > 0) fifo.AddLast((aski, birim));
                            deger = miktar > 0 ? fifo.Sum(k => k.miktar * k.deger) : miktar * son;
                            break;
                        }
                    default: // SonAlis
                        // The whole remaining balance is revalued at the last price after each
                        // inflow.
                        miktar += h.Miktar;
                        deger = miktar * son;
                        break;
                }
            }
            else // çıkış
            {
                // Outflow size as a positive number. A zero-quantity row also lands here, since
                // only positive quantities count as inflows.
                var cik = -h.Miktar;
                switch (yontem)
                {
                    case MaliyetYontemi.Ortalama:
                        // Issues at the current average: 10 units worth 50, issuing 4 gives unit
                        // 5, amount −20, quantity 6, value 30. Once the balance is zero or
                        // negative, son takes this unit, so later unpriced inflows use it.
                        birim = Birim();
                        tutar = -(cik * birim);
                        miktar -= cik;
                        deger = miktar > 0 ? deger - cik * birim : miktar * birim;
                        if (miktar <= 0) son = birim;
                        break;
                    case MaliyetYontemi.Fifo:
                        {
                            decimal kalan = cik, alan = 0;
                            // Consumes the oldest layers first, and son follows the last layer
                            // touched. Layers (5 at 2) and (5 at 3) with an issue of 7 give 5×2 +
                            // 2×3 = 16 and leave (3 at 3) with son 3.
                            while (kalan > 0 && fifo.First is not null)
                            {
                                var d = fifo.First.Value;
                                decimal dus = Math.Min(kalan, d.miktar);
                                alan += dus * d.deger;
                                kalan -= dus;
                                son = d.deger;
                                if (dus >= d.miktar) fifo.RemoveFirst();
                                else fifo.First.Value = (d.miktar - dus, d.deger);
                            }
                            // Any shortfall beyond the available layers is priced at son.
                            if (kalan > 0) alan += kalan * son;
                            // Unit is the average of the consumed cost, 16 / 7 ≈ 2.285714 in the
                            // example above; the guard covers a zero quantity.
                            birim = cik != 0 ? alan / cik : son;
                            tutar = -alan;
                            miktar -= cik;
                            deger = miktar > 0 ? fifo.Sum(k => k.miktar * k.deger) : miktar * son;
                            break;
                        }
                    default: // SonAlis
                        // Issues at the last price and revalues the remaining balance at the same
                        // price.
                        birim = son;
                        tutar = -(cik * son);
                        miktar -= cik;
                        deger = miktar * son;
                        break;
                }
            }
            // Unit cost is rounded to 6 decimals, amount and value to 4. Only the written copies
            // are rounded; the running quantity and value carry forward unrounded.
            satirlar.Add(new MotorSatir(h.Tarih.Date, sira++, h.Kaynak, h.SatirId, h.Miktar,
                Math.Round(birim, 6), Math.Round(tutar, 4), miktar, Math.Round(deger, 4)));
        }

        // Final unit cost is value ÷ quantity while positive, else son; the returned quantity and
        // value are unrounded.
        decimal sonBirim = miktar > 0 ? deger / miktar : son;
        return (satirlar, miktar, deger, Math.Round(sonBirim, 6));
    }

    // ==========================================================
    // RAPORLAR
    // ==========================================================

    /// <summary>Seçilen tarihteki stok değeri: hareket ≤ tarih olanlardan stok başına son bakiye.</summary>
    public static List<EnvanterSatir> Envanter(DateTime tarih, bool sifirlariGizle)
    {
        // Takes the latest ledger row per stock on or before the date, ordered by TARIH then SIRA.
        // The inner join drops stock ids missing from STOK, and hiding zeros uses an absolute
        // threshold of 0.0001. SONALIS is the current purchase price from STOK, not the price as
        // of the date.
        var dt = SpHelper.SorguTablo(@"WITH SON AS (
                   SELECT H.STOKID, H.KALANMIKTAR, H.KALANDEGER,
                          ROW_NUMBER() OVER (PARTITION BY H.STOKID ORDER BY H.TARIH DESC, H.SIRA DESC) RN
                   FROM STOKMALIYETHAREKET H WITH (NOLOCK)
                   WHERE H.FIRMAID=@F AND H.TARIH<=@T)
               SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.ADI,'') ADI,
                      ISNULL(G.GRUPADI,'') GRUP, ISNULL(S.BIRIM,'') BIRIM, ISNULL(S.SALISFIYAT,0) SONALIS,
                      SON.KALANMIKTAR, SON.KALANDEGER
               FROM SON INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=SON.STOKID
               LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=S.GRUPID
               WHERE SON.RN=1 " + (sifirlariGizle ? "AND ABS(SON.KALANMIKTAR)>0.0001" : "") + @"
               ORDER BY S.ADI",
            ("@F", FirmaId), ("@T", tarih.Date));

        // Maps each row to an inventory line; missing numbers become 0 and missing text becomes
        // empty.
        return dt.Rows.Cast<DataRow>().Select(r => new EnvanterSatir
        {
            StokId = r.Tam("STOKID", 0), Kodu = r.Str("KODU", ""), Barkod = r.Str("BARKOD", ""),
            Adi = r.Str("ADI", ""), Grup = r.Str("GRUP", ""), Birim = r.Str("BIRIM", ""),
            SonAlis = r.Ondalik("SONALIS", 0), Miktar = r.Ondalik("KALANMIKTAR", 0), Deger = r.Ondalik("KALANDEGER", 0),
        }).ToList();
    }

    /// <summary>Dönemsel maliyet: başlangıç bakiyesi + dönem giriş/çıkış + son bakiye (hareket ≤ t2).</summary>
    public static List<DonemMaliyetSatir> DonemMaliyet(DateTime t1, DateTime t2)
    {
        // Opening balance is the last row before t1, closing balance the last row on or before t2.
        // Period inflows and outflows are summed, with outflow quantities and amounts negated to
        // positive. A stock appears only when it has a ledger row by t2 and has a nonzero opening,
        // a period movement or a nonzero closing.
        var dt = SpHelper.SorguTablo(@"WITH BAS AS (
                  SELECT STOKID, KALANMIKTAR, KALANDEGER,
                         ROW_NUMBER() OVER (PARTITION BY STOKID ORDER BY TARIH DESC, SIRA DESC) RN
                  FROM STOKMALIYETHAREKET WITH (NOLOCK) WHERE FIRMAID=@F AND TARIH<@T1),
              SON AS (
                  SELECT STOKID, KALANMIKTAR, KALANDEGER,
                         ROW_NUMBER() OVER (PARTITION BY STOKID ORDER BY TARIH DESC, SIRA DESC) RN
                  FROM STOKMALIYETHAREKET WITH (NOLOCK) WHERE FIRMAID=@F AND TARIH<=@T2),
              HAR AS (
                  SELECT STOKID,
                         SUM(CASE WHEN MIKTAR>0 THEN MIKTAR ELSE 0 END) GMIK, SUM(CASE WHEN MIKTAR>0 THEN TUTAR ELSE 0 END) GDEG,
                         SUM(CASE WHEN MIKTAR<0 THEN -MIKTAR ELSE 0 END) CMIK, SUM(CASE WHEN MIKTAR<0 THEN -TUTAR ELSE 0 END) CDEG
                  FROM STOKMALIYETHAREKET WITH (NOLOCK) WHERE FIRMAID=@F AND TARIH>=@T1 AND TARIH<=@T2
                  GROUP BY STOKID)
              SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI, ISNULL(G.GRUPADI,'') GRUP, ISNULL(S.BIRIM,'') BIRIM,
                     ISNULL(B.KALANMIKTAR,0) BMIK, ISNULL(B.KALANDEGER,0) BDEG,
                     ISNULL(H.GMIK,0) GMIK, ISNULL(H.GDEG,0) GDEG, ISNULL(H.CMIK,0) CMIK, ISNULL(H.CDEG,0) CDEG,
                     ISNULL(SN.KALANMIKTAR,0) SMIK, ISNULL(SN.KALANDEGER,0) SDEG
              FROM SON SN
              INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=SN.STOKID
              LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=S.GRUPID
              LEFT JOIN BAS B ON B.STOKID=SN.STOKID AND B.RN=1
              LEFT JOIN HAR H ON H.STOKID=SN.STOKID
              WHERE SN.RN=1 AND (ABS(ISNULL(B.KALANMIKTAR,0))>0.0001 OR H.STOKID IS NOT NULL OR ABS(SN.KALANMIKTAR)>0.0001)
              ORDER BY S.ADI",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));

        // Each row carries opening, inflow, outflow and closing quantity and value for one stock.
        return dt.Rows.Cast<DataRow>().Select(r => new DonemMaliyetSatir
        {
            StokId = r.Tam("STOKID", 0), Kodu = r.Str("KODU", ""), Adi = r.Str("ADI", ""),
            Grup = r.Str("GRUP", ""), Birim = r.Str("BIRIM", ""),
            BasMiktar = r.Ondalik("BMIK", 0), BasDeger = r.Ondalik("BDEG", 0),
            GirisMiktar = r.Ondalik("GMIK", 0), GirisDeger = r.Ondalik("GDEG", 0),
            CikisMiktar = r.Ondalik("CMIK", 0), CikisDeger = r.Ondalik("CDEG", 0),
            SonMiktar = r.Ondalik("SMIK", 0), SonDeger = r.Ondalik("SDEG", 0),
        }).ToList();
    }

    /// <summary>
    /// Karlılık: POS + Faturalar + Restoran gerçek satış (KDV/iskonto harici, iade negatif) ve gerçek
    /// maliyet (belge anındaki birim maliyet × adet).
    /// </summary>
    public static List<KarlilikSatir> Karlilik(DateTime t1, DateTime t2, bool pos, bool fatura, bool restoran,
        int? hesapGrup1 = null, int? hesapGrup2 = null)
    {
        // Each source branch yields KAYNAK, STOKID, MIKTAR, SATIS, MALIYET and HESAPID so they can
        // be unioned.
        var parcalar = new List<string>();

        // POS rows are consumption slips, sign-flipped when an entry depot is set. Sales are net
        // of the line discount and divided by the VAT factor, e.g. 2 × 118 at 18% gives 236 / 1.18
        // = 200. Cost is the negated amount of the matching 'TF' ledger row, so issued cost is
        // positive.
        if (pos)
            parcalar.Add(@"
            SELECT 'POS' KAYNAK, I.STOKID, ISNULL(I.FMIKTAR, I.MIKTAR) * CASE WHEN ISNULL(F.GDEPOID,0)>0 THEN -1 ELSE 1 END MIKTAR,
                   (ISNULL(I.FMIKTAR,0)*ISNULL(I.FBFIYAT,0)*(100-ISNULL(I.INDORAN,0))/100) / (1+ISNULL(I.KDVORAN,0)/100.0)
                     * CASE WHEN ISNULL(F.GDEPOID,0)>0 THEN -1 ELSE 1 END SATIS,
                   -ISNULL(H.TUTAR,0) MALIYET, F.HESAPID
            FROM TUKETIMFIS F WITH (NOLOCK)
            INNER JOIN TUKETIMFISISL I WITH (NOLOCK) ON I.DEPOFISID=F.DEPOFISID
            LEFT JOIN STOKMALIYETHAREKET H WITH (NOLOCK) ON H.KAYNAK='TF' AND H.SATIRID=I.DEPOFISISLID AND H.FIRMAID=@F
            WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND ISNULL(I.SILINDI,0)=0 AND I.STOKID>0 AND ISNULL(F.ACIKLAMA,'')<>'BEKLEME'
              AND ((ISNULL(F.GDEPOID,0)>0 AND ISNULL(F.CDEPOID,0)=0) OR (ISNULL(F.GDEPOID,0)=0 AND ISNULL(F.CDEPOID,0)>0))
              AND F.TARIH>=@T1 AND F.TARIH<@T2X");

        // Uses the same discount chain as the movement query, applied to quantity × price. Types
        // 53 and 63 get negative quantity and sales, and cost comes from the matching 'FT' ledger
        // row.
        if (fatura)
            parcalar.Add(@"
            SELECT 'FATURA' KAYNAK, FI.STOKID, ISNULL(FI.ADET,0) * CASE WHEN F.FISTURID IN (53,63) THEN -1 ELSE 1 END MIKTAR,
                   ISNULL(FI.ADET,0) * ISNULL(FI.BFIYAT,0) * (100-ISNULL(FI.SATIRIND,0))/100 * (100-ISNULL(FI.SATIRIND2,0))/100 * (100-ISNULL(FI.SATIRIND3,0))/100
                     * (100-ISNULL(F.INDORAN1,0))/100 * (100+ISNULL(F.EKORAN1,0))/100
                     * (100-ISNULL(F.INDORAN2,0))/100 * (100+ISNULL(F.EKORAN2,0))/100
                     * (100-ISNULL(F.INDORAN3,0))/100 * (100+ISNULL(F.EKORAN3,0))/100
                     * CASE WHEN F.FISTURID IN (53,63) THEN -1 ELSE 1 END SATIS,
                   -ISNULL(H.TUTAR,0) MALIYET, F.FISHESAPID HESAPID
            FROM FATISL FI WITH (NOLOCK)
            INNER JOIN FATURA F WITH (NOLOCK) ON F.FATID=FI.FATID
            LEFT JOIN STOKMALIYETHAREKET H WITH (NOLOCK) ON H.KAYNAK='FT' AND H.SATIRID=FI.FATISLID AND H.FIRMAID=@F
            -- Satış = stoktan çıkan (TUR=-1) tüm türler, alış iadesi (54/64) HARİÇ; satış iadesi (53/63) eksi.
            -- Stok bakiyesiyle aynı kapsam (eski faturalar 52 dışında türlerle kesilmiş olabilir — 2026-10-20).
            WHERE F.FIRMAID=@F AND F.FISTURID>50
              AND ((ISNULL(F.TUR,-1)=-1 AND F.FISTURID NOT IN (54,64)) OR F.FISTURID IN (53,63))
              AND ISNULL(F.SIL,0)=0 AND ISNULL(FI.SILINDI,0)=0
              AND ISNULL(FI.ISLREFID,0)=0 AND ISNULL(F.FARKFATURASI,0)=0 AND FI.STOKID>0
              AND F.TARIH>=@T1 AND F.TARIH<@T2X");

        // Restaurant sales are divided by the stock's VAT factor. Cost is quantity × either the
        // sum of recipe ratio × component unit cost, or the stock's own unit cost, falling back to
        // STOK.MALIYET. Unit cost comes from the latest ledger row on or before the ticket date:
        // value ÷ quantity when both are positive, else BIRIMMALIYET. Only tickets with KSAATI set
        // are included.
        if (restoran)
            parcalar.Add(@"
            SELECT 'RESTORAN' KAYNAK, S.STOKID, ISNULL(S.ADET,0) MIKTAR,
                   ISNULL(S.TUTAR,0) / (1+ISNULL(ST.SATISKDV,0)/100.0) SATIS,
                   ISNULL(S.ADET,0) * CASE WHEN EXISTS (SELECT 1 FROM RECETE R WITH (NOLOCK) WHERE R.URUNID=S.STOKID)
                        THEN (SELECT SUM(ISNULL(R.ORAN,0) * ISNULL(BM.BIRIM,0)) FROM RECETE R WITH (NOLOCK)
                              OUTER APPLY (SELECT TOP 1 CASE WHEN X.KALANMIKTAR>0 AND X.KALANDEGER>0 THEN X.KALANDEGER/X.KALANMIKTAR ELSE X.BIRIMMALIYET END BIRIM
                                           FROM STOKMALIYETHAREKET X WITH (NOLOCK)
                                           WHERE X.FIRMAID=@F AND X.STOKID=R.STOKID AND X.TARIH<=CAST(A.TARIH AS DATE)
                                           ORDER BY X.TARIH DESC, X.SIRA DESC) BM
                              WHERE R.URUNID=S.STOKID)
                        ELSE ISNULL((SELECT TOP 1 CASE WHEN X.KALANMIKTAR>0 AND X.KALANDEGER>0 THEN X.KALANDEGER/X.KALANMIKTAR ELSE X.BIRIMMALIYET END
                                     FROM STOKMALIYETHAREKET X WITH (NOLOCK)
                                     WHERE X.FIRMAID=@F AND X.STOKID=S.STOKID AND X.TARIH<=CAST(A.TARIH AS DATE)
                                     ORDER BY X.TARIH DESC, X.SIRA DESC), ISNULL(ST.MALIYET,0))
                   END MALIYET,
                   (SELECT TOP 1 CK.HESAPID FROM CARIKART CK WITH (NOLOCK) WHERE CK.CARIID=A.MUSTERIID) HESAPID
            FROM ADSSATIR S WITH (NOLOCK)
            INNER JOIN ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=S.FISCOUNTER
            LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID
            WHERE A.FIRMAID=@F AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL AND ISNULL(S.SIL,0)=0 AND S.STOKID>0
              AND A.TARIH>=@T1 AND A.TARIH<@T2X");

        // With no source selected it returns an empty list without querying.
        if (parcalar.Count == 0) return [];

        // Hesap grubu filtresi: MUH_HESAP.HESAPGRUPID1/2 ile.
        string hgFiltre = "";
        // A group condition is added only for a positive id; both parameters are still passed, as
        // 0 when absent.
        if (hesapGrup1.HasValue && hesapGrup1.Value > 0) hgFiltre += " AND MH.HESAPGRUPID1=@G1";
        if (hesapGrup2.HasValue && hesapGrup2.Value > 0) hgFiltre += " AND MH.HESAPGRUPID2=@G2";

        // Sums per source and stock, largest sales first. The end bound is the day after t2 and is
        // compared with <, so all of t2 is included. Without a group filter the left join keeps
        // rows that have no account.
        var dt = SpHelper.SorguTablo($@"SELECT X.KAYNAK, X.STOKID, ISNULL(ST.KODU,'') KODU, ISNULL(ST.ADI,'') ADI, ISNULL(G.GRUPADI,'') GRUP, ISNULL(ST.BIRIM,'') BIRIM,
                      SUM(X.MIKTAR) MIKTAR, SUM(X.SATIS) SATIS, SUM(X.MALIYET) MALIYET
               FROM ({string.Join(" UNION ALL ", parcalar)}) X
               LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=X.STOKID
               LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=ST.GRUPID
               LEFT JOIN MUH_HESAP MH WITH (NOLOCK) ON MH.HESAPID=X.HESAPID
               WHERE 1=1{hgFiltre}
               GROUP BY X.KAYNAK, X.STOKID, ST.KODU, ST.ADI, G.GRUPADI, ST.BIRIM
               ORDER BY SUM(X.SATIS) DESC",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2X", t2.Date.AddDays(1)),
            ("@G1", hesapGrup1 ?? 0), ("@G2", hesapGrup2 ?? 0));

        // Values come back net of VAT, with cost taken from the ledger or recipe as described per
        // source.
        return dt.Rows.Cast<DataRow>().Select(r => new KarlilikSatir
        {
            Kaynak = r.Str("KAYNAK", ""), StokId = r.Tam("STOKID", 0), Kodu = r.Str("KODU", ""),
            Adi = r.Str("ADI", ""), Grup = r.Str("GRUP", ""), Birim = r.Str("BIRIM", ""),
            Miktar = r.Ondalik("MIKTAR", 0), Satis = r.Ondalik("SATIS", 0), Maliyet = r.Ondalik("MALIYET", 0),
        }).ToList();
    }

    /// <summary>Son hesaplama bilgisi (tarih + stok sayısı).</summary>
    public static (DateTime? tarih, int adet) HesapBilgisi()
    {
        // MAX is NULL when there are no summary rows, which gives a null date; any error returns
        // (null, 0).
        try
        {
            var dt = SpHelper.SorguTablo(
                "SELECT MAX(HESAPTARIHI) SON, COUNT(*) ADET FROM STOKMALIYET WHERE FIRMAID=@F", ("@F", FirmaId));
            var r = dt.Rows[0];
            return (r["SON"] is DateTime d ? d : null, r.Tam("ADET", 0));
        }
        catch { return (null, 0); }
    }
}
