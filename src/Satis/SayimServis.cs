/*
 * Keeps a stock count for each firm and depot in SAYIMFIS. Rows are found by barcode, added or
 * merged into, edited and deleted, and their KALAN book balances are refreshed from balance
 * functions in the database. Each row holds the raw count FSAYIM in the entry unit and SAYIM
 * converted to the base unit. FARK is SAYIM − KALAN, and the money columns are these values times
 * ORTFIYAT. Devret turns the whole depot count into a DEPOFIS header with DEPOFISISL lines in one
 * transaction, then archives the rows to SAYIMFISARSIV and clears them; GeriAl reverses that from
 * the archive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Depo sayimi: SAYIMFIS satirlari, stok kalanlari, devir (DEPOFIS) ve arsiv (SAYIMFISARSIV).
    /// </summary>
    public static class SayimServis
    {
        /// <summary>
        /// Read from the session on every access, so each query is scoped to whichever user is
        /// logged in at call time.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;

        /// <summary>
        /// The balance functions take dates as text, so the format is fixed to yyyy-MM-dd with the
        /// invariant culture and does not follow the UI culture.
        /// </summary>
        private static string Tarih10(DateTime t) => t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the active count rows of one depot for the current firm, newest first. SQL
        /// ISNULL turns missing values into empty strings or zeros, and FSAYIM falls back to SAYIM
        /// when it was never set.
        /// </summary>
        public static List<SayimSatir> Listele(int depoId)
        {
            var list = new List<SayimSatir>();
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT SF.SAYIMFISID, SF.TARIH, ISNULL(SF.BARKOD,'') BARKOD, SF.STOKID, ISNULL(S.ADI,'') STOKADI,
                     ISNULL(G.GRUPADI,'') GRUPADI, ISNULL(SF.SUBEID,0) SUBEID, ISNULL(SF.DEPOID,0) DEPOID,
                     ISNULL(SF.FSAYIM, SF.SAYIM) FSAYIM, ISNULL(SF.SAYIMBIRIMI,'') SAYIMBIRIMI,
                     ISNULL(SF.SAYIM,0) SAYIM, ISNULL(SF.KALAN,0) KALAN, ISNULL(SF.FARK,0) FARK,
                     ISNULL(SF.ORTFIYAT,0) ORTFIYAT, ISNULL(SF.FARKTUTARI,0) FARKTUTARI
              FROM SAYIMFIS SF WITH (NOLOCK)
              LEFT JOIN STOK  S WITH (NOLOCK) ON S.STOKID = SF.STOKID
              LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID = S.GRUPID
              WHERE SF.FIRMAID=@F AND SF.DEPOID=@D
              ORDER BY SF.TARIH DESC, SF.SAYIMFISID DESC",
                ("@F", FirmaId), ("@D", depoId)).Rows)
            {
                // A TARIH that is not a DateTime (for example DBNull) becomes today's date.
                list.Add(new SayimSatir
                {
                    Id = DrUzanti.Tam(r, "SAYIMFISID"), Tarih = r["TARIH"] is DateTime d ? d : DateTime.Today, Barkod = DrUzanti.Str(r, "BARKOD"),
                    StokId = DrUzanti.Tam(r, "STOKID"), StokAdi = DrUzanti.Str(r, "STOKADI"), GrupAdi = DrUzanti.Str(r, "GRUPADI"),
                    SubeId = DrUzanti.Tam(r, "SUBEID"), DepoId = DrUzanti.Tam(r, "DEPOID"),
                    FSayim = DrUzanti.Ondalik(r, "FSAYIM"), SayimBirimi = DrUzanti.Str(r, "SAYIMBIRIMI"),
                    Sayim = DrUzanti.Ondalik(r, "SAYIM"), Kalan = DrUzanti.Ondalik(r, "KALAN"), Fark = DrUzanti.Ondalik(r, "FARK"),
                    OrtFiyat = DrUzanti.Ondalik(r, "ORTFIYAT"), FarkTutari = DrUzanti.Ondalik(r, "FARKTUTARI"),
                });
            }
            return list;
        }

        // ========= Barkod'dan stok bul (STOK + BARKOD tablolari) =========
        public static SayimStok? StokBul(string barkod)
        {
            // Null and whitespace input are treated as empty, and empty input returns null without
            // a query.
            barkod = (barkod ?? "").Trim();
            if (barkod.Length == 0) return null;
            // Deleted stocks are skipped. When several rows match, the main STOK.BARKOD wins, then
            // the extra BARKOD table, then the stock code KODU. The returned BARKOD is the matched
            // extra barcode when there is one. An empty unit becomes ADET, and the price falls
            // back to MALIYET when SALISFIYAT is zero or null.
            var t = SpHelper.SorguTablo(
                @"SELECT TOP 1 S.STOKID, ISNULL(X.BARKOD, S.BARKOD) BARKOD, ISNULL(S.ADI,'') ADI, ISNULL(S.GRUPID,0) GRUPID,
                     ISNULL(NULLIF(S.BIRIM,''),'ADET') BIRIM,
                     ISNULL(S.BIRIM2,'') BIRIM2, ISNULL(S.KATSAYI2,0) KATSAYI2,
                     ISNULL(S.BIRIM3,'') BIRIM3, ISNULL(S.KATSAYI3,0) KATSAYI3,
                     ISNULL(S.BIRIM4,'') BIRIM4, ISNULL(S.KATSAYI4,0) KATSAYI4,
                     ISNULL(S.BIRIM5,'') BIRIM5, ISNULL(S.KATSAYI5,0) KATSAYI5,
                     ISNULL(NULLIF(S.SALISFIYAT,0), ISNULL(S.MALIYET,0)) FIYAT
              FROM STOK S WITH (NOLOCK)
              OUTER APPLY (SELECT TOP 1 B.BARKOD FROM BARKOD B WITH (NOLOCK)
                           WHERE B.STOKID=S.STOKID AND B.FIRMAID=@F AND B.BARKOD=@B) X
              WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)=0
                AND (S.BARKOD=@B OR S.KODU=@B OR X.BARKOD IS NOT NULL)
              ORDER BY CASE WHEN S.BARKOD=@B THEN 0 WHEN X.BARKOD IS NOT NULL THEN 1 ELSE 2 END",
                ("@F", FirmaId), ("@B", barkod));
            if (t.Rows.Count == 0) return null;
            var r = t.Rows[0];
            var s = new SayimStok
            {
                StokId = DrUzanti.Tam(r, "STOKID"), Barkod = DrUzanti.Str(r, "BARKOD"), Adi = DrUzanti.Str(r, "ADI"),
                GrupId = DrUzanti.Tam(r, "GRUPID"), AnaBirim = DrUzanti.Str(r, "BIRIM", "ADET").Trim(), Fiyat = DrUzanti.Ondalik(r, "FIYAT"),
            };
            // The base unit always comes first with factor 1, and the other factors convert into
            // it.
            s.Birimler.Add((s.AnaBirim, 1m));
            for (int i = 2; i <= 5; i++)
            {
                string bir = DrUzanti.Str(r, "BIRIM" + i).Trim();
                decimal kat = DrUzanti.Ondalik(r, "KATSAYI" + i);
                // A unit is added only if it is named and not already in the list, compared
                // without case; a factor of zero or less becomes 1. For example, BIRIM2 "KOLI"
                // with KATSAYI2 12 gives ("KOLI", 12).
                if (bir.Length > 0 && !s.Birimler.Any(x => x.Birim.Equals(bir, StringComparison.OrdinalIgnoreCase)))
                    s.Birimler.Add((bir, kat > 0 ? kat : 1m));
            }
            return s;
        }

        public static decimal Kalan(int stokId, int depoId, DateTime sayimTarihi)
        {
            // Sums GCADET from FNCQ_STOKBAKIYEOZET for this depot, from the fixed start date up to
            // the count date. The firm and stock ids are passed as strings.
            var v = SpHelper.Skaler(
                @"SELECT ISNULL(SUM(GCADET),0) FROM dbo.FNCQ_STOKBAKIYEOZET(@T1, @T2, @F, @S) WHERE DEPOID=@D",
                ("@T1", "2000-01-01"), ("@T2", Tarih10(sayimTarihi)), ("@F", FirmaId.ToString()), ("@S", stokId.ToString()), ("@D", depoId));
            // No result or a SQL NULL is read as a zero balance.
            return v is null || v is DBNull ? 0m : Convert.ToDecimal(v);
        }

        // ========= Yeni satir ekle =========
        public static void Ekle(SayimStok s, int subeId, int depoId, DateTime sayimTarihi, decimal miktar, string birim)
        {
            var k = Oturum.Kullanici;
            // The unit is matched with exact, case-sensitive equality. An unknown unit yields the
            // default tuple with Katsayi 0, which the next line turns into 1. Example: 3 KOLI at
            // factor 12 gives sayim 36.
            decimal katsayi = s.Birimler.FirstOrDefault(b => b.Birim == birim).Katsayi;
            if (katsayi <= 0) katsayi = 1m;
            decimal sayim = miktar * katsayi;
            // The balance is read before looking for an existing row, so both the merge path and
            // the insert path store the current KALAN.
            decimal kalan = Kalan(s.StokId, depoId, sayimTarihi);

            // Ayni stok ayni depoda varsa miktar mevcut satira eklenir.
            var mevcut = SpHelper.SorguTablo(
                "SELECT TOP 1 SAYIMFISID, ISNULL(SAYIMBIRIMI,'') SAYIMBIRIMI FROM SAYIMFIS WITH (UPDLOCK) WHERE FIRMAID=@F AND DEPOID=@D AND STOKID=@S",
                ("@F", FirmaId), ("@D", depoId), ("@S", s.StokId));
            if (mevcut.Rows.Count > 0)
            {
                int id = DrUzanti.Tam(mevcut.Rows[0], "SAYIMFISID");
                string mevcutBirim = DrUzanti.Str(mevcut.Rows[0], "SAYIMBIRIMI");
                // The added base quantity is converted back into the existing row's unit, so
                // FSAYIM stays in one unit. Example: the row is in KOLI (12) and 24 ADET are
                // entered, so sayim is 24 and fSayimEk is 2.
                decimal katBir = s.Birimler.FirstOrDefault(b => b.Birim == mevcutBirim).Katsayi;
                if (katBir <= 0) katBir = 1m;
                decimal fSayimEk = sayim / katBir;
                // The first UPDATE adds to both counts and overwrites KALAN, TARIH and USERID. The
                // second recomputes FARK and the amounts from those new values, so it must run
                // after the first. ORTFIYAT keeps the price it had when the row was inserted.
                SpHelper.SorguCalistir(
                    @"UPDATE SAYIMFIS SET FSAYIM = ISNULL(FSAYIM,0) + @FEK, SAYIM = ISNULL(SAYIM,0) + @EK,
                         KALAN = @KALAN, TARIH = @T, USERID = @U
                  WHERE SAYIMFISID=@ID AND FIRMAID=@F;
                  UPDATE SAYIMFIS SET FARK = ISNULL(SAYIM,0) - ISNULL(KALAN,0),
                         SAYIMTUTAR = ISNULL(SAYIM,0) * ISNULL(ORTFIYAT,0),
                         FARKTUTARI = (ISNULL(SAYIM,0) - ISNULL(KALAN,0)) * ISNULL(ORTFIYAT,0)
                  WHERE SAYIMFISID=@ID AND FIRMAID=@F",
                    ("@FEK", (double)fSayimEk), ("@EK", (double)sayim), ("@KALAN", (double)kalan), ("@T", sayimTarihi.Date), ("@U", k.NovaUserId), ("@ID", id), ("@F", FirmaId));
                return;
            }
            // A new row stores the entered miktar and unit raw and the converted sayim. Example:
            // SY 36, K 40 and OF 5 give FARK -4, SAYIMTUTAR 180 and FARKTUTARI -20.
            SpHelper.SorguCalistir(
                @"INSERT INTO SAYIMFIS (TARIH, USERID, BARKOD, STOKID, GRUPID, FIRMAID, SUBEID, DEPOID,
                                    FSAYIM, SAYIMBIRIMI, SAYIM, KALAN, FARK, ORTFIYAT, SAYIMTUTAR, FARKTUTARI)
              VALUES (@T, @U, @B, @S, @G, @F, @SB, @D, @FS, @BR, @SY, @K, @SY-@K, @OF, @SY*@OF, (@SY-@K)*@OF)",
                ("@T", sayimTarihi.Date), ("@U", k.NovaUserId), ("@B", s.Barkod), ("@S", s.StokId), ("@G", s.GrupId),
                ("@F", FirmaId), ("@SB", subeId), ("@D", depoId),
                ("@FS", (double)miktar), ("@BR", birim), ("@SY", (double)sayim), ("@K", (double)kalan), ("@OF", (double)s.Fiyat));
        }

        /// <summary>Satirin sayilan miktarini degistirir. FSAYIM=ham giris,
        /// SAYIM=ana birime cevrilmis miktar (mevcut oran korunur).</summary>
        public static void MiktarDegistir(SayimSatir satir, decimal yeniFSayim)
        {
            // The row's unit factor is recovered from its own SAYIM/FSAYIM ratio, and a row with
            // FSAYIM 0 uses 1. Example: FSAYIM 2 and SAYIM 24 give 12, so a new value of 3 stores
            // SAYIM 36.
            decimal katsayi = satir.FSayim != 0 ? satir.Sayim / satir.FSayim : 1m;
            // A negative ratio also falls back to 1. KALAN is not refreshed here; it is reused as
            // stored.
            if (katsayi <= 0) katsayi = 1m;
            SpHelper.SorguCalistir(
                @"UPDATE SAYIMFIS SET FSAYIM=@FS, SAYIM=@SY, FARK=@SY-ISNULL(KALAN,0),
                     SAYIMTUTAR=@SY*ISNULL(ORTFIYAT,0), FARKTUTARI=(@SY-ISNULL(KALAN,0))*ISNULL(ORTFIYAT,0)
              WHERE SAYIMFISID=@ID AND FIRMAID=@F",
                ("@FS", (double)yeniFSayim), ("@SY", (double)(yeniFSayim * katsayi)), ("@ID", satir.Id), ("@F", FirmaId));
        }

        /// <summary>
        /// Deletes one active row. The firm filter stops an id from another firm from matching.
        /// </summary>
        public static void SatirSil(int sayimFisId) =>
            SpHelper.SorguCalistir("DELETE FROM SAYIMFIS WHERE SAYIMFISID=@ID AND FIRMAID=@F", ("@ID", sayimFisId), ("@F", FirmaId));

        // ========= Depodaki aktif sayimi sil (depo bazli) =========
        public static int DepoSayimSil(int depoId)
        {
            // Removes every active row of the depot and returns how many were deleted. The archive
            // and the DEPOFIS records are left alone.
            int silinen = SpHelper.SorguCalistir("DELETE FROM SAYIMFIS WHERE FIRMAID=@F AND DEPOID=@D",
                ("@F", FirmaId), ("@D", depoId));
            LogServis.Yaz("SAYIMFIS", "SIL", $"Aktif Sayım Silindi \\ Depo {depoId} \\ {silinen} satır", depoId);
            return silinen;
        }

        // Kalanlar FNCQ_STOKBAKIYE_DEVRI'den stok bazinda toplanarak yenilenir.
        public static void KalanlariYenile(int depoId, DateTime sayimTarihi)
        {
            // The LEFT JOIN gives KALAN 0 to counted stocks that have no balance row. The cut-off
            // passed is the day after the count date. FARK and both amounts are recomputed from
            // the new KALAN.
            SpHelper.SorguCalistir(
                @"UPDATE SF SET KALAN = ISNULL(Q.KALAN,0),
                     FARK = ISNULL(SF.SAYIM,0) - ISNULL(Q.KALAN,0),
                     SAYIMTUTAR = ISNULL(SF.SAYIM,0) * ISNULL(SF.ORTFIYAT,0),
                     FARKTUTARI = (ISNULL(SF.SAYIM,0) - ISNULL(Q.KALAN,0)) * ISNULL(SF.ORTFIYAT,0)
              FROM SAYIMFIS SF
              LEFT JOIN (SELECT STOKID, SUM(GCADET) KALAN FROM dbo.FNCQ_STOKBAKIYE_DEVRI(@T, @FS)
                         WHERE DEPOID=@D GROUP BY STOKID) Q ON Q.STOKID = SF.STOKID
              WHERE SF.FIRMAID=@F AND SF.DEPOID=@D",
                ("@T", Tarih10(sayimTarihi.AddDays(1))), ("@FS", FirmaId.ToString()), ("@F", FirmaId), ("@D", depoId));
        }

        // ========= Stok kalanlarini sayima getir =========
        /// <summary>Depoda kalani sifirdan farkli olup sayimda henuz bulunmayan stoklari
        /// sayim miktari 0 olarak sayima ekler.</summary>
        public static int KalanlariGetir(int subeId, int depoId, DateTime sayimTarihi)
        {
            var k = Oturum.Kullanici;
            // Adds zero-count rows for stocks that have a non-zero balance in this depot and no
            // row yet, so a later Devret writes them off as negative differences. Example: KALAN 5
            // at price 10 gives FARK -5 and FARKTUTARI -50. Because of NOT EXISTS, a second run
            // adds nothing, and deleted stocks are skipped.
            int n = SpHelper.SorguCalistir(
                @"INSERT INTO SAYIMFIS (TARIH, USERID, BARKOD, STOKID, GRUPID, FIRMAID, SUBEID, DEPOID,
                                    FSAYIM, SAYIMBIRIMI, SAYIM, KALAN, FARK, ORTFIYAT, SAYIMTUTAR, FARKTUTARI)
              SELECT @T, @U, S.BARKOD, S.STOKID, S.GRUPID, @F, @SB, @D,
                     0, ISNULL(NULLIF(S.BIRIM,''),'ADET'), 0, Q.KALAN, -Q.KALAN,
                     ISNULL(NULLIF(S.SALISFIYAT,0), ISNULL(S.MALIYET,0)), 0,
                     -Q.KALAN * ISNULL(NULLIF(S.SALISFIYAT,0), ISNULL(S.MALIYET,0))
              FROM (SELECT STOKID, SUM(GCADET) KALAN FROM dbo.FNCQ_STOKBAKIYE_DEVRI(@TS, @FS)
                    WHERE DEPOID=@D GROUP BY STOKID) Q
              JOIN STOK S WITH (NOLOCK) ON S.STOKID = Q.STOKID AND S.FIRMAID=@F AND ISNULL(S.SIL,0)=0
              WHERE ISNULL(Q.KALAN,0) <> 0
                AND NOT EXISTS (SELECT 1 FROM SAYIMFIS X WHERE X.FIRMAID=@F AND X.DEPOID=@D AND X.STOKID=Q.STOKID)",
                ("@T", sayimTarihi.Date), ("@U", k.NovaUserId), ("@F", FirmaId), ("@SB", subeId), ("@D", depoId),
                ("@TS", Tarih10(sayimTarihi.AddDays(1))), ("@FS", FirmaId.ToString()));
            LogServis.Yaz("SAYIMFIS", "EKLE", $"Stok Kalanları Sayıma Getirildi \\ Depo {depoId} \\ {n} satır", depoId);
            return n;
        }

        // ========= Devret =========
        public static int Devret(int subeId, int depoId, DateTime sayimTarihi)
        {
            var k = Oturum.Kullanici;
            // Uses its own connection and transaction so the header, the lines, the archive copy
            // and the delete all commit or roll back together.
            using var con = DbBaglanti.Ac(Oturum.Dize);
            SqlTransaction? tran = null;
            // Each command is bound to the connection and to the transaction; tran is assigned
            // before the first call.
            SqlCommand Cmd(string sql) => new SqlCommand(sql, con, tran!);
            try
            {
                tran = con.BeginTransaction();
                int yeniId;
                try
                {
                    // Counting with UPDLOCK inside the transaction; an empty depot throws before
                    // anything is written.
                    var kont = Cmd("SELECT COUNT(*) FROM SAYIMFIS WITH (UPDLOCK) WHERE FIRMAID=@F AND DEPOID=@D");
                    kont.Parameters.AddWithValue("@F", FirmaId); kont.Parameters.AddWithValue("@D", depoId);
                    if (Convert.ToInt32(kont.ExecuteScalar()) == 0)
                        throw new InvalidOperationException("Devredilecek sayım satırı yok.");

                    // The totals cover only rows with non-zero FARK. TADET is the net quantity
                    // difference, so it can be negative or zero. ISLEM 'SAYIM' and EK1
                    // 'MOBILSAYIM' are the values ArsivListele filters on, and SCOPE_IDENTITY
                    // returns the new DEPOFIS id.
                    var h = Cmd(
                        @"INSERT INTO DEPOFIS (FIRMAID, SUBEID, TARIH, GERCEKTARIH, ISLEM, EK1, ACIKLAMA, YETKILI,
                                       GSUBEID, GDEPOID, TADET, TTUTAR, DEPOFISUUID, USERID, ADD_DATE, ADD_USERID, SIL)
                  SELECT @F, @SB, @T, GETDATE(), 'SAYIM', 'MOBILSAYIM', 'Depo Sayım Devri', @Y,
                         @SB, @D, ISNULL(SUM(FARK),0), ISNULL(SUM(FARKTUTARI),0), NEWID(), @U, GETDATE(), @U, 0
                  FROM SAYIMFIS WHERE FIRMAID=@F AND DEPOID=@D AND ISNULL(FARK,0)<>0;
                  SELECT CAST(SCOPE_IDENTITY() AS INT)");
                    h.Parameters.AddWithValue("@F", FirmaId); h.Parameters.AddWithValue("@SB", subeId);
                    h.Parameters.AddWithValue("@T", sayimTarihi.Date);
                    // YETKILI is cut to its first 50 characters.
                    h.Parameters.AddWithValue("@Y", k.AdSoyad.Length > 50 ? k.AdSoyad.Substring(0, 50) : k.AdSoyad);
                    h.Parameters.AddWithValue("@D", depoId); h.Parameters.AddWithValue("@U", k.NovaUserId);
                    yeniId = Convert.ToInt32(h.ExecuteScalar());

                    // Order matters. The lines are built from SAYIMFIS before it is cleared. Every
                    // row is stamped with the new header id before the copy, so the archive rows
                    // carry the DEPOFISID that ArsivSatirlari and GeriAl filter by. The delete
                    // runs last. MIKTAR and FMIKTAR both get FARK, which is in the base unit.
                    var satir = Cmd(
                        @"INSERT INTO DEPOFISISL (DEPOFISID, BARKOD, STOKID, MIKTAR, FMIKTAR, FBIRIM, BFIYAT, FBFIYAT, ACIKLAMA)
                  SELECT @FIS, ISNULL(NULLIF(SF.BARKOD,''), S.BARKOD), SF.STOKID, SF.FARK, SF.FARK,
                         ISNULL(NULLIF(S.BIRIM,''),'ADET'), ISNULL(SF.ORTFIYAT,0), ISNULL(SF.ORTFIYAT,0), N'Sayım Farkı'
                  FROM SAYIMFIS SF LEFT JOIN STOK S ON S.STOKID = SF.STOKID
                  WHERE SF.FIRMAID=@F AND SF.DEPOID=@D AND ISNULL(SF.FARK,0)<>0;

                  UPDATE SAYIMFIS SET DEPOFISID=@FIS WHERE FIRMAID=@F AND DEPOID=@D;

                  INSERT INTO SAYIMFISARSIV (TARIH, MOBILSAYIMDONEMID, DEPOFISID, USERID, BARKOD, GRUPID, STOKID, RENKID, BEDENID,
                         FIRMAID, SUBEID, DEPOID, DEVIR, DEVIRTUTAR, ALIM, ALIMTUTAR, FSAYIM, SAYIM, KALAN, FARK,
                         SAYIMTUTAR, SAYIMBIRIMI, ORTFIYAT, FARKTUTARI)
                  SELECT TARIH, MOBILSAYIMDONEMID, DEPOFISID, USERID, BARKOD, GRUPID, STOKID, RENKID, BEDENID,
                         FIRMAID, SUBEID, DEPOID, DEVIR, DEVIRTUTAR, ALIM, ALIMTUTAR, FSAYIM, SAYIM, KALAN, FARK,
                         SAYIMTUTAR, SAYIMBIRIMI, ORTFIYAT, FARKTUTARI
                  FROM SAYIMFIS WHERE FIRMAID=@F AND DEPOID=@D;

                  DELETE FROM SAYIMFIS WHERE FIRMAID=@F AND DEPOID=@D;");
                    satir.Parameters.AddWithValue("@FIS", yeniId);
                    satir.Parameters.AddWithValue("@F", FirmaId); satir.Parameters.AddWithValue("@D", depoId);
                    satir.ExecuteNonQuery();

                    // Any failure in the block rolls back and rethrows, so the log entry is
                    // written only after a successful commit.
                    tran.Commit();
                }
                catch { tran.Rollback(); throw; }
                LogServis.Ekle("DEPOFIS", yeniId, $"Depo Sayım Devri \\ Depo {depoId} \\ {sayimTarihi:dd.MM.yyyy}");
                return yeniId;
            }
            finally { tran?.Dispose(); }
        }

        public static List<SayimArsivFis> ArsivListele(int depoId)
        {
            var liste = new List<SayimArsivFis>();
            // Lists count transfers for one depot, or for every depot when depoId is 0. Headers
            // with SIL set, such as those marked by GeriAl, are left out, and SATIR counts the
            // archived rows under each header.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT DF.DEPOFISID, DF.TARIH, ISNULL(D.DEPOADI,'') DEPOADI, ISNULL(DF.YETKILI,'') YETKILI,
                     ISNULL(DF.TADET,0) TADET, ISNULL(DF.TTUTAR,0) TTUTAR, ISNULL(DF.GSUBEID,0) GSUBEID, ISNULL(DF.GDEPOID,0) GDEPOID,
                     (SELECT COUNT(*) FROM SAYIMFISARSIV A WITH (NOLOCK) WHERE A.DEPOFISID=DF.DEPOFISID AND A.FIRMAID=@F) SATIR
              FROM DEPOFIS DF WITH (NOLOCK)
              LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID = DF.GDEPOID
              WHERE DF.FIRMAID=@F AND DF.ISLEM='SAYIM' AND DF.EK1='MOBILSAYIM' AND ISNULL(DF.SIL,0)=0
                AND (@D=0 OR DF.GDEPOID=@D)
              ORDER BY DF.DEPOFISID DESC",
                ("@F", FirmaId), ("@D", depoId)).Rows)
            {
                // A missing TARIH becomes DateTime.MinValue.
                liste.Add(new SayimArsivFis(
                    DrUzanti.Tam(r, "DEPOFISID"), r["TARIH"] is DateTime d ? d : DateTime.MinValue,
                    DrUzanti.Str(r, "DEPOADI"), DrUzanti.Str(r, "YETKILI"),
                    DrUzanti.Ondalik(r, "TADET"), DrUzanti.Ondalik(r, "TTUTAR"),
                    DrUzanti.Tam(r, "SATIR"), DrUzanti.Tam(r, "GSUBEID"), DrUzanti.Tam(r, "GDEPOID")));
            }
            return liste;
        }

        public static List<SayimSatir> ArsivSatirlari(int depoFisId)
        {
            var list = new List<SayimSatir>();
            // Returns the archived rows of one transfer, ordered by stock name. SubeId and DepoId
            // are not filled in these objects.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT A.SAYIMFISID, A.TARIH, ISNULL(A.BARKOD,'') BARKOD, A.STOKID, ISNULL(S.ADI,'') STOKADI,
                     ISNULL(G.GRUPADI,'') GRUPADI, ISNULL(A.FSAYIM, A.SAYIM) FSAYIM, ISNULL(A.SAYIMBIRIMI,'') SAYIMBIRIMI,
                     ISNULL(A.SAYIM,0) SAYIM, ISNULL(A.KALAN,0) KALAN, ISNULL(A.FARK,0) FARK,
                     ISNULL(A.ORTFIYAT,0) ORTFIYAT, ISNULL(A.FARKTUTARI,0) FARKTUTARI
              FROM SAYIMFISARSIV A WITH (NOLOCK)
              LEFT JOIN STOK  S WITH (NOLOCK) ON S.STOKID = A.STOKID
              LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID = S.GRUPID
              WHERE A.FIRMAID=@F AND A.DEPOFISID=@FIS
              ORDER BY S.ADI",
                ("@F", FirmaId), ("@FIS", depoFisId)).Rows)
            {
                list.Add(new SayimSatir
                {
                    Id = DrUzanti.Tam(r, "SAYIMFISID"), Tarih = r["TARIH"] is DateTime d ? d : DateTime.MinValue,
                    Barkod = DrUzanti.Str(r, "BARKOD"), StokId = DrUzanti.Tam(r, "STOKID"), StokAdi = DrUzanti.Str(r, "STOKADI"), GrupAdi = DrUzanti.Str(r, "GRUPADI"),
                    FSayim = DrUzanti.Ondalik(r, "FSAYIM"), SayimBirimi = DrUzanti.Str(r, "SAYIMBIRIMI"),
                    Sayim = DrUzanti.Ondalik(r, "SAYIM"), Kalan = DrUzanti.Ondalik(r, "KALAN"), Fark = DrUzanti.Ondalik(r, "FARK"),
                    OrtFiyat = DrUzanti.Ondalik(r, "ORTFIYAT"), FarkTutari = DrUzanti.Ondalik(r, "FARKTUTARI"),
                });
            }
            return list;
        }

        /// <summary>Devredilmis sayimi geri alir: arsiv satirlari SAYIMFIS'e geri kopyalanir ve
        /// arsivden silinir; ilgili muhasebe fisi ve DEPOFIS silindi olarak isaretlenir.</summary>
        public static void GeriAl(SayimArsivFis f)
        {
            // The transaction is disposed by using; the catch rolls back and rethrows.
            using var con = DbBaglanti.Ac(Oturum.Dize);
            using var tran = con.BeginTransaction();
            try
            {
                // Archive rows go back to SAYIMFIS with DEPOFISID NULL and are then deleted from
                // the archive. The MUH_FIS record is found through the header's DEPOFISUUID while
                // the header still exists, and both records are marked with SIL -2 instead of
                // being deleted.
                var k = new SqlCommand(
                    @"INSERT INTO SAYIMFIS (TARIH, MOBILSAYIMDONEMID, DEPOFISID, USERID, BARKOD, GRUPID, STOKID, RENKID, BEDENID,
                         FIRMAID, SUBEID, DEPOID, DEVIR, DEVIRTUTAR, ALIM, ALIMTUTAR, FSAYIM, SAYIM, KALAN, FARK,
                         SAYIMTUTAR, SAYIMBIRIMI, ORTFIYAT, FARKTUTARI)
                  SELECT TARIH, MOBILSAYIMDONEMID, NULL, USERID, BARKOD, GRUPID, STOKID, RENKID, BEDENID,
                         FIRMAID, SUBEID, DEPOID, DEVIR, DEVIRTUTAR, ALIM, ALIMTUTAR, FSAYIM, SAYIM, KALAN, FARK,
                         SAYIMTUTAR, SAYIMBIRIMI, ORTFIYAT, FARKTUTARI
                  FROM SAYIMFISARSIV WHERE FIRMAID=@F AND DEPOFISID=@FIS;

                  DELETE FROM SAYIMFISARSIV WHERE FIRMAID=@F AND DEPOFISID=@FIS;

                  UPDATE MUH_FIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U
                  WHERE FIRMAID=@F AND ENTKAYNAK='SAYIMFIS' AND ISNULL(SIL,0)=0
                    AND FISUUID = (SELECT DEPOFISUUID FROM DEPOFIS WHERE DEPOFISID=@FIS AND FIRMAID=@F);

                  UPDATE DEPOFIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U
                  WHERE DEPOFISID=@FIS AND FIRMAID=@F;", con, tran);
                k.Parameters.AddWithValue("@F", FirmaId);
                k.Parameters.AddWithValue("@FIS", f.DepoFisId);
                k.Parameters.AddWithValue("@U", Oturum.Kullanici.NovaUserId);
                k.ExecuteNonQuery();

                tran.Commit();
            }
            catch { tran.Rollback(); throw; }
            // Logged only after the commit, using the depot name and date carried by the archive
            // header.
            LogServis.Sil("DEPOFIS", f.DepoFisId, $"Depo Sayım Devri Geri Alındı \\ {f.DepoAdi} \\ {f.Tarih:dd.MM.yyyy}");
        }
    }
}
