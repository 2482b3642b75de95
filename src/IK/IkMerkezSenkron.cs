/*
 * Copies shared HR definition tables from a central database into the logged-in company's own
 * tables, and lets company 1 push its rows and the occupation code list back to the central
 * tables. Calistir compares a per-table stamp read from the central tables with the stamp saved in
 * IK_MERKEZ_SENKRON, and calls TabloSenkron only for tables whose stamps differ, unless forced.
 * TabloSenkron matches each central row to a company row by MERKEZID first and by natural key
 * second, then inserts or updates it, skipping rows flagged FIRMADEGISTI=1 unless overwriting is
 * requested. The occupation code list is replaced wholesale inside a transaction and tracked under
 * company id 0. Two static fields coordinate calls: _calisiyor lets only one run proceed at a
 * time, and _sonFirma allows one background run per company.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

/// <summary>
/// İK tanım paylaşımının senkron motoru.
///
/// Firmaların ortak İK tanımları merkez veritabanında (MERKEZ_IK_*) tutulur; her firma
/// bu değerleri kendi tablolarına (IK_*, FIRMAID ile) alır. Alınan satır MERKEZID'siyle
/// damgalanır; firma kendi üzerinde bir değişiklik yaparsa FIRMADEGISTI=1 olur ve
/// ezilmez. Yalnız 1 nolu firma merkeze yazar; diğerleri düz tüketici.
/// </summary>
public static class IkMerkezSenkron
{
    /// <summary>
    /// Key used both as the stamp name of the occupation code list and as a `yalniz` filter value;
    /// it is not in Tanimlar, so Calistir handles it in a separate step.
    /// </summary>
    public const string Meslek = "MESLEK";

    /// <summary>Oturumdaki firma için senkronu arka planda bir kez çalıştırır.</summary>
    public static void ArkaPlandaBirKez()
    {
        // Without a logged-in user, or after an offline login, nothing is started and _sonFirma
        // stays unchanged.
        Kullanici? k = Oturum.Kullanici;
        if (k == null || Oturum.OfflineGirisMi) return;
        // Aynı firma için yalnız bir deneme; arayüz beklemez.
        if (System.Threading.Interlocked.Exchange(ref _sonFirma, k.FirmaId) == k.FirmaId) return;
        // _sonFirma is already set before the task runs, so a run that fails is not retried until
        // a different company logs in; for example, logging into company 5 twice starts one run,
        // and switching to company 7 starts another.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Passes zorla=false and degisenleriEz=false, so unchanged tables are skipped and
                // locally edited rows are kept.
                var sonuc = Calistir(false, false);
                // Sessiz arka plan: yeni veri geldiyse arayüzü haberdar et.
                if (sonuc.Eklenen + sonuc.Guncellenen > 0) Guncellendi?.Invoke();
            }
            catch { /* arka plan; sebat eden hata yinelenmesin */ }
        });
    }

    /// <summary>Arka plan senkron yeni veri aldığında (UI thread dışında gelirse çağıran
    /// Invoke eder). Form açıkken ekran yeniler.</summary>
    public static event System.Action? Guncellendi;

    /// <summary>Sırayla tüm tanımları merkezden çeker.</summary>
    /// <param name="zorla">Damga eşit olsa da her tabloyu tara.</param>
    /// <param name="degisenleriEz">Firmada değişmiş (FIRMADEGISTI=1) kayıtları da
    /// merkez değeriyle ezer; verilmezse bu kayıtlar atlanır.</param>
    /// <param name="yalniz">Verilirse yalnız o tanım işlenir.</param>
    public static IkSenkronSonuc Calistir(bool zorla, bool degisenleriEz, string? yalniz = null)
    {
        // Counts are summed across all tables, and each table's error is collected instead of
        // stopping the loop.
        var hatalar = new List<string>();
        int ekl = 0, guncl = 0, atla = 0;
        // Aynı anda tek çalışsın; ikinci çağrı kısa mesajla döner.
        if (System.Threading.Interlocked.Exchange(ref _calisiyor, 1) == 1)
            return new IkSenkronSonuc(0, 0, 0, new List<string> { "Merkez güncellemesi zaten çalışıyor — biraz sonra tekrar deneyin." });
        // The finally block clears _calisiyor even when stamp reading throws; otherwise every
        // later call would get the "already running" message.
        try
        {
            // Both stamp sets are read once up front; the company set also holds the company-0 row
            // used for the occupation list.
            var merkezDamga = MerkezDamgalari();
            var firmaDamga = FirmaDamgalari();

            // When `yalniz` is "MESLEK", no definition matches, so only the occupation step below
            // runs.
            foreach (var t in Tanimlar.Where(t => yalniz == null || t.Ad == yalniz))
            {
                // A central table absent from the stamp dictionary becomes an error entry for that
                // table, and the remaining tables still run.
                if (!merkezDamga.TryGetValue(t.Ad, out var mDamga))
                {
                    hatalar.Add(t.Baslik + ": merkez tablosu yok (docs/sql/IK_MERKEZ_TANIM.sql).");
                    continue;
                }
                // A stamp changes when either the latest GUNCELLEME or the row count changes, so
                // deleting a central row (count 42 to 41) still triggers a scan.
                if (!zorla && firmaDamga.TryGetValue((FirmaId, t.Ad), out var fDamga) && fDamga == mDamga) continue;
                try
                {
                    // Rows are written one by one without a transaction, so a failure can leave
                    // part of a table applied.
                    var (e, g, a) = TabloSenkron(t, degisenleriEz);
                    ekl += e; guncl += g; atla += a;
                    // The stamp is saved only after TabloSenkron returns; if it throws, the old
                    // stamp stays and the next run retries that table.
                    DamgaYaz(FirmaId, t.Ad, mDamga);
                }
                catch (System.Exception ex) { hatalar.Add(t.Baslik + ": " + ex.Message); }
            }

            // Meslek kodları (SGK) — firmadan bağımsız, 0 nolu damga ile izlenir
            if ((yalniz == null || yalniz == Meslek) && merkezDamga.TryGetValue(Meslek, out var mDamgaM))
            {
                // Damga değiştiyse liste baştan alınır.
                if (zorla || !firmaDamga.TryGetValue((0, Meslek), out var fDamgaM) || fDamgaM != mDamgaM)
                {
                    // The occupation row count is added to the "added" total, and the company-0
                    // stamp is written only after the replacement commits.
                    try { ekl += MeslekSenkron(); DamgaYaz(0, Meslek, mDamgaM); }
                    catch (System.Exception ex) { hatalar.Add("SGK Meslek Kodları: " + ex.Message); }
                }
            }

            // Skipped rows alone do not clear the code cache or write a log entry.
            if (ekl + guncl > 0)
            {
                IkServis.KodOnbellekTemizle();
                LogServis.Yaz("IK_MERKEZ_SENKRON", "Merkezden Güncelleme",
                    $"İK tanımları merkezden alındı: {ekl} eklendi, {guncl} güncellendi");
            }
            // Errors are returned to the caller rather than thrown, so the caller decides how to
            // show them.
            return new IkSenkronSonuc(ekl, guncl, atla, hatalar);
        }
        finally { System.Threading.Interlocked.Exchange(ref _calisiyor, 0); }
    }

    // ════════════════ İmza ════════════════

    /// <summary>Merkezdeki tüm tablolar için yalnız damga+sayı (SELECT'ler tek sorgu).</summary>
    private static Dictionary<string, string> MerkezDamgalari()
    {
        // Checks sys.tables first so the UNION below names only central tables that exist; a
        // missing table simply gets no stamp.
        var tablolar = Tanimlar.Select(t => t.Merkez).Append("MERKEZ_IK_MESLEKKODU").ToList();
        var msv = MerkezDize;
        var mevcut = SpHelper.SorguTablo(msv,
            "SELECT name FROM sys.tables WHERE name IN (" + string.Join(",", tablolar.Select(a => "'" + a + "'")) + ")")
            .Rows.Cast<DataRow>().Select(r => r.Str("name")).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var parcalar = new List<string>();
        foreach (var t in Tanimlar.Where(t => mevcut.Contains(t.Merkez)))
        {
            // The stamp is MAX(GUNCELLEME) in ISO style 126 joined by '|' to COUNT(*).
            parcalar.Add($"SELECT '{t.Ad}' T, CONVERT(NVARCHAR(30), MAX(GUNCELLEME), 126) + '|' + CAST(COUNT(*) AS NVARCHAR(10)) D FROM {t.Merkez}");
        }
        // This part has no column aliases; a UNION takes its column names from its first SELECT.
        if (mevcut.Contains("MERKEZ_IK_MESLEKKODU"))
            parcalar.Add("SELECT 'MESLEK', CONVERT(NVARCHAR(30), MAX(GUNCELLEME), 126) + '|' + CAST(COUNT(*) AS NVARCHAR(10)) FROM MERKEZ_IK_MESLEKKODU");
        // With no central tables, no query is sent and every definition is reported as missing.
        if (parcalar.Count == 0) return new();
        var dt = SpHelper.SorguTablo(msv, string.Join(" UNION ALL ", parcalar));
        // Rows are keyed by the definition name, which matches the TABLO value that DamgaYaz
        // stores.
        return dt.Rows.Cast<DataRow>().ToDictionary(r => r.Str("T"), r => r.Str("D"));
    }

    /// <summary>
    /// Reads stamps for the current company and for company 0 (the occupation list); a NULL DAMGA
    /// becomes an empty string.
    /// </summary>
    private static Dictionary<(int, string), string> FirmaDamgalari()
    {
        // NOLOCK reads the stamps without waiting on locks held by other writers.
        var dt = SpHelper.SorguTablo("SELECT FIRMAID, TABLO, ISNULL(DAMGA,'') DAMGA FROM IK_MERKEZ_SENKRON WITH (NOLOCK) WHERE FIRMAID IN (@F, 0)",
            ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().ToDictionary(r => (r.Tam("FIRMAID"), r.Str("TABLO")), r => r.Str("DAMGA"));
    }

    /// <summary>
    /// Upserts one stamp row per (FIRMAID, TABLO) and records the time it was written.
    /// </summary>
    private static void DamgaYaz(int firma, string tablo, string damga) =>
        SpHelper.SorguCalistir(
            @"IF EXISTS (SELECT 1 FROM IK_MERKEZ_SENKRON WHERE FIRMAID=@F AND TABLO=@T)
              UPDATE IK_MERKEZ_SENKRON SET DAMGA=@D, TARIH=GETDATE() WHERE FIRMAID=@F AND TABLO=@T
          ELSE INSERT INTO IK_MERKEZ_SENKRON (FIRMAID, TABLO, DAMGA, TARIH) VALUES (@F, @T, @D, GETDATE())",
            ("@F", firma), ("@T", tablo), ("@D", damga));

    /// <summary>Doğal anahtar değerleri — eşleşme MERKEZID'nin yanında doğal anahtar
    /// üzerinden de yapılır; firmada merkezle aynı anahtarlı ama MERKEZID'si boş satır
    /// varsa ikinci bir kayıt açılmaz, mevcut satır damgalanır.</summary>
    private static string Anahtar(DataRow r, IEnumerable<string> kolonlar) =>
        string.Join("|", kolonlar.Select(k => r[k] is DBNull ? ""
            : r[k] is System.DateTime d ? d.ToString("yyyyMMdd")
            : System.Convert.ToString(r[k], System.Globalization.CultureInfo.InvariantCulture)!.Trim().ToUpperInvariant()));

    /// <summary>Merkez tablosunda bulunmayan veri kolonlarını tanımdan çıkarır.</summary>
    private static IkSenkronTanim MerkezeUyarla(IkSenkronTanim t)
    {
        // OBJECT_ID returns NULL for an unknown table, so the query yields no columns and the
        // definition is returned unchanged.
        var mevcut = SpHelper.SorguTablo(MerkezDize,
            "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@T)", ("@T", t.Merkez))
            .Rows.Cast<DataRow>().Select(r => r.Str("name")).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Only data columns are dropped; key columns are kept because matching depends on them.
        return mevcut.Count == 0 ? t : t with { Veri = t.Veri.Where(mevcut.Contains).ToArray() };
    }

    // ════════════════ Merkez → firma ════════════════

    private static (int Yeni, int Guncelleme, int Atlanan) TabloSenkron(IkSenkronTanim t, bool degisenleriEz)
    {
        // Adapting first keeps the SELECT and the INSERT/UPDATE lists free of columns the central
        // table lacks.
        t = MerkezeUyarla(t);
        var msv = MerkezDize;
        // Deleted central rows (SIL nonzero) are read as well, so that a deletion can be carried
        // over to a company row that is already linked.
        var merkez = SpHelper.SorguTablo(msv,
            "SELECT ID, SIL, " + string.Join(", ", t.Anahtar.Concat(t.Veri)) + " FROM " + t.Merkez);
        // FID, MID and FD are fixed aliases for the company table's id column, MERKEZID and
        // FIRMADEGISTI; a NULL MERKEZID or FIRMADEGISTI reads as 0.
        var firma = SpHelper.SorguTablo(
            $@"SELECT {t.IdKolon} FID, ISNULL(MERKEZID,0) MID, ISNULL(FIRMADEGISTI,0) FD, {string.Join(", ", t.Anahtar)}
               FROM {t.Firma} WITH (NOLOCK) WHERE FIRMAID=@F{(t.FirmaFiltre != null ? " AND " + t.FirmaFiltre : "")}", ("@F", FirmaId));

        // For a duplicate MERKEZID or natural key, TryAdd keeps the first company row and ignores
        // the rest.
        var mIdx = new Dictionary<int, DataRow>();
        var dogal = new Dictionary<string, DataRow>(); // doğal anahtar → firma satırı
        foreach (DataRow r in firma.Rows)
        {
            // Rows with MID 0 are not linked to the central table, so they can be matched only
            // through the natural key.
            if (r.Tam("MID") > 0) mIdx.TryAdd(r.Tam("MID"), r);
            dogal.TryAdd(Anahtar(r, t.Anahtar), r);
        }

        int yeni = 0, guncl = 0, atla = 0;
        var sabit = t.Sabit ?? System.Array.Empty<(string, object)>();

        foreach (DataRow m in merkez.Rows)
        {
            int mid = m.Tam("ID");
            bool sil = m.Tam("SIL") != 0;
            // Lookup order is MERKEZID first, then the natural key; a company KODU "abc " with no
            // MERKEZID matches central "ABC" because Anahtar trims and uppercases both.
            DataRow? f = mIdx.TryGetValue(mid, out var a) ? a : dogal.TryGetValue(Anahtar(m, t.Anahtar), out var b2) ? b2 : null;
            // Every statement for this row shares these three parameters; the @P and @S values are
            // appended below.
            var prm = new List<(string, object)> { ("@F", FirmaId), ("@MID", mid), ("@U", Oturum.Kullanici.NovaUserId) };
            int i = 0;
            // Parameters are numbered in key-then-data order, the same order as verList, so @Pj
            // always pairs with verList[j].
            foreach (var k in t.Anahtar.Concat(t.Veri)) prm.Add(($"@P{i++}", m[k]));
            var verList = t.Anahtar.Concat(t.Veri).ToArray();

            // An unmatched row is inserted as linked to this central ID, active, and not locally
            // changed.
            if (f == null)
            {
                // Merkezde silinmiş ama firmada hiç yok — atla (boş SIL'li satır açma).
                if (sil) continue;
                var kolonlar = verList.Concat(sabit.Select(s => s.Item1));
                // `vals` is lazy: the lambda adds the @S parameters when string.Join builds the
                // SQL text, and because C# evaluates arguments left to right, prm.ToArray()
                // already contains them.
                var vals = verList.Select((_, j) => $"@P{j}").Concat(sabit.Select((s, j) => { prm.Add(($"@S{j}", s.Item2)); return $"@S{j}"; }));
                SpHelper.SorguCalistir(
                    $@"INSERT INTO {t.Firma} (FIRMAID, MERKEZID, FIRMADEGISTI, SIL, ADD_DATE, ADD_USERID, {string.Join(", ", kolonlar)})
                       VALUES (@F, @MID, 0, 0, GETDATE(), @U, {string.Join(", ", vals)})", prm.ToArray());
                // Counted as new only after the INSERT has run without throwing.
                yeni++;
            }
            else
            {
                // Firmada değiştirilmiş → yerel değişikliği koru (ezme istenmediyse atla).
                if (f.Tam("FD") == 1 && !degisenleriEz) { atla++; continue; }
                // As with the insert, the @S parameters are added while the SET text is joined,
                // before prm.ToArray() is evaluated.
                var set = verList.Select((k, j) => $"{k}=@P{j}").Concat(sabit.Select((s, j) => { prm.Add(($"@S{j}", s.Item2)); return $"{s.Item1}=@S{j}"; }));
                prm.Add(("@FID", f.Tam("FID")));
                // A central deletion is mirrored as SIL=-2; otherwise SIL is reset to 0, which
                // also restores a row the company had deleted.
                prm.Add(("@SIL", sil ? -2 : 0));
                // Writing MERKEZID and FIRMADEGISTI=0 links a row that was matched by natural key,
                // so later runs find it by id, and clears a local-change flag that was
                // overwritten.
                SpHelper.SorguCalistir(
                    $@"UPDATE {t.Firma} SET {string.Join(", ", set)}, MERKEZID=@MID, FIRMADEGISTI=0, SIL=@SIL, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                   WHERE {t.IdKolon}=@FID AND FIRMAID=@F", prm.ToArray());
                guncl++;
            }
        }
        // The three counts go back to Calistir, which adds them to its totals.
        return (yeni, guncl, atla);
    }

    /// <summary>Merkezdeki meslek kodu listesini firmanın IK_MESLEKKODU tablosuna
    /// birebir yazar.</summary>
    private static int MeslekSenkron()
    {
        // The central list is read before the company transaction begins, so the company table is
        // locked only for the delete and the copy.
        var merkez = SpHelper.SorguTablo(MerkezDize, "SELECT KODU, ADI FROM MERKEZ_IK_MESLEKKODU");
        // IK_MESLEKKODU has no FIRMAID column, so the whole table is replaced; this is why its
        // stamp is kept under company 0.
        using var con = DbBaglanti.Ac(Oturum.Dize);
        using var tx = con.BeginTransaction();
        // The delete and the bulk copy share one transaction; if either throws, disposing the
        // uncommitted transaction rolls back and the old list remains.
        using (var c = new SqlCommand("DELETE FROM IK_MESLEKKODU WITH (TABLOCKX)", con, tx)) c.ExecuteNonQuery();
        using (var bc = new SqlBulkCopy(con, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "IK_MESLEKKODU",
            BulkCopyTimeout = 300,
        })
        {
            bc.ColumnMappings.Add("KODU", "KODU");
            bc.ColumnMappings.Add("ADI", "ADI");
            bc.WriteToServer(merkez);
        }
        // The returned count is all rows written, not only the new ones.
        tx.Commit();
        return merkez.Rows.Count;
    }

    // ════════════════ Firma → merkez ════════════════

    /// <summary>Merkeze İK tanım gönder — YALNIZ FIRMA 1. Merkez kaydı oluştur,
    /// taze id ile firma satırını damgala.</summary>
    public static string MerkezeGonder(string ad)
    {
        // The guard reads Oturum.Kullanici, so another company's session is rejected before any
        // query is sent.
        if (!MerkezYazabilir) throw new System.Exception("Merkeze yalnız Nova (1 nolu firma) girişinde gönderilebilir.");
        // First throws when `ad` matches no definition.
        var t = MerkezeUyarla(Tanimlar.First(x => x.Ad == ad));
        // Deleted company rows are read too, so a deletion can be sent to the central table; for
        // KOD, only the system code types are sent.
        var firma = SpHelper.SorguTablo(
            $@"SELECT {t.IdKolon} FID, ISNULL(SIL,0) SIL, {string.Join(", ", t.Anahtar.Concat(t.Veri))}
               FROM {t.Firma} WITH (NOLOCK) WHERE FIRMAID=@F{(t.FirmaFiltre != null ? " AND " + t.FirmaFiltre : "")}
               {(ad == "KOD" ? "AND TIP IN (" + string.Join(",", SistemKodTipleri.Select(s => "'" + s + "'")) + ")" : "")}",
            ("@F", FirmaId));
        // Central IDs are indexed by the same normalized natural key; on duplicates, the first ID
        // is kept.
        var merkez = SpHelper.SorguTablo(MerkezDize, "SELECT ID, " + string.Join(", ", t.Anahtar) + " FROM " + t.Merkez);
        var idx = new Dictionary<string, int>();
        foreach (DataRow r in merkez.Rows) idx.TryAdd(Anahtar(r, t.Anahtar), r.Tam("ID"));

        var verList = t.Anahtar.Concat(t.Veri).ToArray();
        int yeni = 0, guncl = 0;
        var msv = MerkezDize;
        foreach (DataRow r in firma.Rows)
        {
            var prm = new List<(string, object)>();
            for (int j = 0; j < verList.Length; j++) prm.Add(($"@P{j}", r[verList[j]]));
            // Any nonzero company SIL is sent to the central table as -2.
            prm.Add(("@SIL", r.Tam("SIL") == 0 ? 0 : -2));
            // Setting GUNCELLEME changes the central stamp, so other companies pick up the row on
            // their next run.
            if (idx.TryGetValue(Anahtar(r, t.Anahtar), out int mid))
            {
                prm.Add(("@ID", mid));
                SpHelper.SorguCalistir(msv,
                    $"UPDATE {t.Merkez} SET {string.Join(", ", verList.Select((k, j) => $"{k}=@P{j}"))}, SIL=@SIL, GUNCELLEME=GETDATE() WHERE ID=@ID", prm.ToArray());
                guncl++;
            }
            else
            {
                // For a matched row, `mid` was already set by TryGetValue; here it comes from
                // SCOPE_IDENTITY of the insert.
                if (r.Tam("SIL") != 0) continue; // silinmiş ve merkezde hiç yok → gönderecek bir şey yok
                mid = System.Convert.ToInt32(SpHelper.Skaler(msv,
                    $@"INSERT INTO {t.Merkez} ({string.Join(", ", verList)}, SIL, GUNCELLEME)
                       VALUES ({string.Join(", ", verList.Select((_, j) => $"@P{j}"))}, @SIL, GETDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT)", prm.ToArray()));
                yeni++;
            }
            // Firma satırı merkez kaydının id'siyle damgalansın
            SpHelper.SorguCalistir(
                $"UPDATE {t.Firma} SET MERKEZID=@M, FIRMADEGISTI=0 WHERE {t.IdKolon}=@ID AND FIRMAID=@F",
                ("@M", mid), ("@ID", r.Tam("FID")), ("@F", FirmaId));
        }
        // The log entry is written after all rows are processed; a failure partway through leaves
        // the rows already sent in place.
        LogServis.Yaz("IK_MERKEZ_SENKRON", "Merkeze Gönder", $"{t.Baslik}: merkeze {yeni} eklendi, {guncl} güncellendi");
        return $"{t.Baslik}: merkeze {yeni} yeni kayıt eklendi, {guncl} kayıt güncellendi. Diğer firmalar İK ekranlarını " +
               "açtıklarında (ya da “Merkezden Güncelle” ile) bu değerleri alır.";
    }

    /// <summary>SGK meslek kodu listesini merkez tabloya baştan yazar — YALNIZ FIRMA 1;
    /// ardından bu firmanın yerel listesini merkezden tazeler.</summary>
    public static string MeslekKodlariYukle(IReadOnlyCollection<IkMeslekKodu> liste)
    {
        // Duplicate codes (after trimming) are reduced to their first occurrence, and names longer
        // than 250 characters are cut to 250.
        if (!MerkezYazabilir) throw new System.Exception("Meslek kodları yalnız Nova (1 nolu firma) girişinde merkeze yüklenebilir.");
        var dt = new DataTable();
        dt.Columns.Add("KODU", typeof(string));
        dt.Columns.Add("ADI", typeof(string));
        dt.Columns.Add("GUNCELLEME", typeof(System.DateTime));
        // Every row gets the same timestamp, so the new stamp is that time plus the row count.
        var simdi = System.DateTime.Now;
        foreach (var m in liste.GroupBy(x => x.Kodu.Trim()).Select(g => g.First()))
        {
            var adi = m.Adi.Trim();
            dt.Rows.Add(m.Kodu.Trim(), adi.Length > 250 ? adi.Substring(0, 250) : adi, simdi);
        }
        // The central table is cleared and refilled in one transaction, so another company's stamp
        // query sees either the old list or the complete new one.
        using (var con = DbBaglanti.Ac(MerkezDize))
        using (var tx = con.BeginTransaction())
        {
            using (var c = new SqlCommand("DELETE FROM MERKEZ_IK_MESLEKKODU", con, tx)) c.ExecuteNonQuery();
            using (var bc = new SqlBulkCopy(con, SqlBulkCopyOptions.Default, tx)
            {
                DestinationTableName = "MERKEZ_IK_MESLEKKODU",
                BulkCopyTimeout = 300,
            })
            {
                bc.ColumnMappings.Add("KODU", "KODU");
                bc.ColumnMappings.Add("ADI", "ADI");
                bc.ColumnMappings.Add("GUNCELLEME", "GUNCELLEME");
                bc.WriteToServer(dt);
            }
            tx.Commit();
        }
        LogServis.Yaz("IK_MERKEZ_SENKRON", "Meslek Kodu Yükle", $"Merkeze {dt.Rows.Count} SGK meslek kodu yüklendi");
        // A forced run refreshes only this company's occupation list; if another run is active,
        // its "already running" message is appended to the result.
        var sonuc = Calistir(true, false, Meslek);
        return $"Merkeze {dt.Rows.Count} meslek kodu yüklendi." +
               (sonuc.Hatalar.Count > 0 ? "\n\n" + string.Join("\n", sonuc.Hatalar) : "");
    }

    /// <summary>
    /// 1 while Calistir runs and 0 otherwise; it is changed only through Interlocked.Exchange.
    /// </summary>
    private static int _calisiyor;
    /// <summary>
    /// Id of the company that last started a background run; -1 lets the first login run.
    /// </summary>
    private static int _sonFirma = -1;

    /// <summary>
    /// False when no one is logged in, because the null FirmaId does not equal 1.
    /// </summary>
    public static bool MerkezYazabilir => Oturum.Kullanici?.FirmaId == 1;
    /// <summary>
    /// Assumes a logged-in user; callers reach this only after checking the session or
    /// MerkezYazabilir.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici!.FirmaId;
    /// <summary>
    /// Re-read on every access, so each use picks up the current central connection string.
    /// </summary>
    private static string MerkezDize => DbBaglanti.MerkezDizesi();

    /// <summary>IK_KOD'dan merkeze gönderilen sistem kod tipleri.</summary>
    public static readonly string[] SistemKodTipleri = { "SGKBELGE", "CIKISKODU", "EKSIKGUN", "TEHLIKE", "ENGELLILIK", "CALISMA", "SOZLESME", "SIGORTAKOLU", "GOREVKODU" };

    /// <summary>Senkronlanan tanımlar: Kod/Param/Kanun/Mesai/Ek ödeme/Tatil/İzin türleri.
    /// Kolonlar her iki tarafta AYNI adlı.</summary>
    public static readonly IkSenkronTanim[] Tanimlar =
    {
        new("KOD", "SGK Kod Listeleri", "MERKEZ_IK_KOD", "IK_KOD", "IK_KODID",
            new[] { "TIP", "KODU" }, new[] { "ADI", "SIRA" }, "KODU IS NOT NULL",
            new (string, object)[] { ("SISTEM", 1) }),
        new("PARAM", "Bordro Parametreleri", "MERKEZ_IK_BORDRO_PARAMETRE", "IK_BORDRO_PARAMETRE", "IK_BORDRO_PARAMETREID",
            new[] { "GECERLILIK" }, new[] { "ACIKLAMA" }.Concat(IkTanimServis.ParametreAlanlari.Select(a => a.Item1)).ToArray(),
            null, null),
        new("KANUN", "SGK Kanun Maddeleri", "MERKEZ_IK_SGKKANUN", "IK_SGKKANUN", "IK_SGKKANUNID",
            new[] { "KODU" }, new[] { "ADI", "INDIRIMTURU", "ORAN", "GVTESVIK", "DVTESVIK", "BASLANGIC", "BITIS", "ACIKLAMA" }, null, null),
        new("MESAI", "Mesai Tanımları", "MERKEZ_IK_MESAI_TANIM", "IK_MESAI_TANIM", "IK_MESAI_TANIMID",
            new[] { "KODU" }, new[] { "ADI", "TUR", "KATSAYI", "BIRIM", "UCRETLI", "SGKTABI", "GVTABI", "DVTABI", "SIRA", "ACIKLAMA" }, null, null),
        new("EKODEME", "Ek Ödeme / Kesinti", "MERKEZ_IK_EKODEME_TANIM", "IK_EKODEME_TANIM", "IK_EKODEME_TANIMID",
            new[] { "KODU" }, new[] { "ADI", "TUR", "HESAPSEKLI", "HESAPLAMA", "SGKTABI", "GVTABI", "DVTABI", "ISTISNATURU", "SIRA", "ACIKLAMA" }, null, null),
        new("TATIL", "Resmî Tatiller", "MERKEZ_IK_RESMITATIL", "IK_RESMITATIL", "IK_RESMITATILID",
            new[] { "TARIH" }, new[] { "ADI", "YARIMGUN" }, null, null),
        new("IZINTURU", "İzin Türleri", "MERKEZ_IK_IZINTURU", "IK_IZINTURU", "IK_IZINTURUID",
            new[] { "KODU" }, new[] { "ADI", "UCRETLI", "YILLIKIZIN", "SGKEKSIKGUNKODU", "VARSAYILANGUN", "BELGEZORUNLU", "HAFTATATILISAYILIR", "SAATLIK", "RENK", "SIRA", "ACIKLAMA" }, null, null),
    };
}
