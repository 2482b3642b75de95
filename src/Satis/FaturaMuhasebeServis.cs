/*
 * Turns invoices into accounting vouchers, one invoice at a time, and reports a success or failure
 * result for each requested id. For each invoice it reads the FATURA header and checks it. It
 * picks the debit/credit direction from the invoice type id, then sums line bases per account and
 * VAT per rate. It adjusts any small gap against the grand total. Only then does it write the
 * MUH_FIS header, its MUH_HESAPISL lines and the invoice's posted flag in a single transaction.
 * Firm, branch and user come from the shared session in Auth.Oturum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Fatura → Muhasebe Fişi üretici. FATURA (başlık) + fatura satırları üzerinden
    /// TÜRE BAĞLI borç/alacak kuralıyla MUH_FIS ve MUH_HESAPISL kayıtlarını yazar.
    /// </summary>
    public static class FaturaMuhasebeServis
    {
        /// <summary>
        /// Outcome for one invoice; when Basarili is false, Mesaj carries the reason and FatNo may
        /// be empty if the header was never read.
        /// </summary>
        public sealed record FaturaMuhasebeSonuc(int FatId, string FatNo, bool Basarili, string Mesaj);

        /// <summary>Fiş türüne özel borç/alacak kuralları.</summary>
        private readonly record struct Yon(bool CariBorclu, bool KdvBorclu, bool KalemBorclu,
                                           string KdvKolon, string SgrupKolon, string Ad);
        /// <summary>
        /// Maps each pair of type ids to a posting direction. For example, 52 or 62 (sales) puts
        /// the current account on the debit side and VAT and item lines on credit, while 51 or 61
        /// (purchase) does the reverse. The two column names choose which account column is read
        /// from KDVTANIM and SGRUP. Any other id gives null, which the caller reports as an unknown
        /// type.
        /// </summary>
        private static Yon? YonCoz(int fisTurId) => fisTurId switch
        {
            51 or 61 => new(false, true,  true,  "ALISHESAPID",     "MUHALISHESAPID",     "Alış Faturası"),
            52 or 62 => new(true,  false, false, "SATISHESAPID",    "MUHSATISHESAPID",    "Satış Faturası"),
            53 or 63 => new(true,  false, false, "ALISIADEHESAPID", "MUHALISIADEHESAPID", "Alış İade Faturası"),
            54 or 64 => new(false, true,  true,  "SATISIADEHESAPID","MUHSATISIADEHESAPID","Satış İade Faturası"),
            _ => null
        };

        /// <summary>
        /// Results keep the input order, and an empty list gives an empty result. Any exception,
        /// including one from a missing session user, becomes a failed result with an empty FatNo,
        /// so one bad invoice does not stop the rest.
        /// </summary>
        public static List<FaturaMuhasebeSonuc> TopluMuhasebelestir(IReadOnlyList<int> fatIdListesi)
        {
            var sonuclar = new List<FaturaMuhasebeSonuc>();
            foreach (var fatId in fatIdListesi)
            {
                try   { sonuclar.Add(BirFaturayiMuhasebelestir(fatId)); }
                catch (Exception ex) { sonuclar.Add(new FaturaMuhasebeSonuc(fatId, "", false, $"Beklenmeyen hata: {ex.Message}")); }
            }
            return sonuclar;
        }

        /// <summary>
        /// Every validation returns early, before any connection or transaction is opened; the
        /// database is written only once all amounts and accounts are resolved.
        /// </summary>
        private static FaturaMuhasebeSonuc BirFaturayiMuhasebelestir(int fatId)
        {
            var oturum = Auth.Oturum.Kullanici!;

            // Filtering by FIRMAID makes an invoice of another firm look the same as a missing
            // one.
            var fat = Data.SpHelper.SorguTablo(
                @"SELECT FATNO, FISTURID, TARIH, SUBEID, FISHESAPID, GTOPLAM,
                         ISNULL(FISIVAR,0) AS FISIVAR, ISNULL(SIL,0) AS SIL
                  FROM FATURA WHERE FATID=@ID AND FIRMAID=@F",
                ("@ID", fatId), ("@F", oturum.FirmaId));
            if (fat.Rows.Count == 0)
                return new FaturaMuhasebeSonuc(fatId, "", false, "Fatura bulunamadı.");

            var fr    = fat.Rows[0];
            string fatNo   = Data.DrUzanti.Str(fr, "FATNO", "");
            int    fisTurId = Data.DrUzanti.Tam(fr, "FISTURID", 0);
            decimal genelToplam = Data.DrUzanti.Ondalik(fr, "GTOPLAM", 0m);

            // Checks run in a fixed order: deleted, already posted, price quote (type 50), unknown
            // type, non-positive total, then missing current account.
            if (Data.DrUzanti.Tam(fr, "SIL", 0) != 0)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Fatura aktif değil (pasif/silinmiş).");
            if (Data.DrUzanti.Tam(fr, "FISIVAR", 0) != 0)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Zaten muhasebeleşmiş.");
            if (fisTurId == 50)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Fiyat Teklifi muhasebeleştirilemez.");

            var yon = YonCoz(fisTurId);
            if (yon is null)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, $"Bilinmeyen fiş türü ({fisTurId}), muhasebeleştirilemedi.");

            if (genelToplam <= 0m)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Genel toplam sıfır/negatif.");

            int cariHesapId = Data.DrUzanti.Tam(fr, "FISHESAPID", 0);
            if (cariHesapId <= 0)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Cari hesabı tanımsız.");

            int subeId = Data.DrUzanti.Tam(fr, "SUBEID", 0);
            // A header without a branch falls back to the session's branch, which also drives the
            // voucher number below.
            if (subeId <= 0) subeId = oturum.SubeId;
            DateTime tarih = fr["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(fr["TARIH"]);

            // Lines with both a zero base and zero VAT are dropped; if nothing remains, the
            // invoice is rejected.
            var satirlar = FaturaServis.Satirlar(fatId).Where(s => s.KdvMatrah != 0m || s.KdvTutar != 0m).ToList();
            if (satirlar.Count == 0)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, "Fatura satırı yok.");

            // Resolved once and used as the fallback for both item and VAT accounts; 0 means not
            // configured.
            int varsayilanHesap = VarsayilanHesap();

            // Satır hesapları: stok grubu üzerinden (hizmet kalemi doğrudan kendi hesabı).
            var urunHesap = new Dictionary<int, int>();
            // Only non-service stock ids are looked up, each once, in a single query. A stock
            // whose group is deleted or missing yields 0 through the LEFT JOIN and ISNULL. A stock
            // not returned at all is absent from the dictionary and also reads as 0.
            var urunIdleri = satirlar.Where(s => !s.Hizmet).Select(s => s.StokId).Distinct().ToList();
            if (urunIdleri.Count > 0)
            {
                string kolon = yon.Value.SgrupKolon;
                var gt = Data.SpHelper.SorguTablo(
                    $@"SELECT S.STOKID, ISNULL(SG.{kolon},0) AS HESAPID FROM STOK S WITH (NOLOCK)
                   LEFT JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID = S.GRUPID AND ISNULL(SG.SIL,0)=0
                   WHERE S.FIRMAID=@F AND S.STOKID IN ({string.Join(',', urunIdleri)})", ("@F", oturum.FirmaId));
                foreach (System.Data.DataRow r in gt.Rows)
                    urunHesap[Data.DrUzanti.Tam(r, "STOKID", 0)] = Data.DrUzanti.Tam(r, "HESAPID", 0);
            }

            var borcKalem = new Dictionary<int, decimal>();
            foreach (var s in satirlar)
            {
                // Service lines carry their own account; product lines use their group's account.
                // The default fills any gap, and the first line still without an account fails the
                // whole invoice. Bases are summed per account, so lines sharing an account become
                // one posting line.
                int hId = s.Hizmet ? s.HesapId : urunHesap.GetValueOrDefault(s.StokId);
                if (hId <= 0) hId = varsayilanHesap;
                if (hId <= 0)
                    return new FaturaMuhasebeSonuc(fatId, fatNo, false, $"\"{s.Adi}\" satırında hesap tanımsız ve Parametreler'deki varsayılan hesap da ayarlı değil.");
                borcKalem[hId] = borcKalem.GetValueOrDefault(hId) + s.KdvMatrah;
            }

            // KDV satırları oran bazında; KDV hesabı KDVTANIM'den, o yoksa varsayılan.
            var borcKdv = new Dictionary<int, decimal>();
            // Only positive rates with non-zero VAT are grouped. Two rates resolving to the same
            // account merge into a single entry.
            foreach (var (oran, tutar) in satirlar.Where(s => s.KdvOran > 0 && s.KdvTutar != 0)
                                                  .GroupBy(s => s.KdvOran)
                                                  .Select(g => (oran: g.Key, tutar: g.Sum(s => s.KdvTutar))))
            {
                int kdvHId = KdvHesabiBul(oturum.FirmaId, oran, yon.Value.KdvKolon);
                if (kdvHId <= 0) kdvHId = varsayilanHesap;
                if (kdvHId <= 0)
                    return new FaturaMuhasebeSonuc(fatId, fatNo, false, $"%{oran:0.##} KDV için hesap tanımsız ve Parametreler'deki varsayılan hesap da ayarlı değil.");
                borcKdv[kdvHId] = borcKdv.GetValueOrDefault(kdvHId) + tutar;
            }

            // Satır kalemleri + KDV ≠ GTOPLAM ise farkı kalem bloğunun en büyük hesabına yuvarla.
            decimal fark = genelToplam - (borcKalem.Values.Sum() + borcKdv.Values.Sum());
            // Example: GTOPLAM 1180.00, items 1000.00 and VAT 179.60 give a difference of 0.40,
            // which is added below. A gap above 1, such as 2.90, rejects the invoice instead.
            if (Math.Abs(fark) > 1m)
                return new FaturaMuhasebeSonuc(fatId, fatNo, false, $"Satır+KDV toplamı ({borcKalem.Values.Sum() + borcKdv.Values.Sum():N2}) genel toplamla ({genelToplam:N2}) uyuşmuyor.");
            if (fark != 0m && borcKalem.Count > 0)
            {
                // Adding the difference to the largest item total makes items plus VAT equal
                // GTOPLAM exactly, so the voucher balances. Among equal totals, the first-inserted
                // account is chosen because the ordering is stable.
                var (hId, _) = borcKalem.OrderByDescending(kv => kv.Value).First();
                borcKalem[hId] += fark;
            }

            int fisId;
            string fisNo;
            // The using block disposes the connection and the transaction on every path, including
            // the early return from the catch.
            var con = Data.DbBaglanti.Ac(Auth.Oturum.Dize);
            using (con)
            using (var tran = con.BeginTransaction())
            {
                // Captures fisId, which is always assigned before the first call. Each line is in
                // TL at rate 1 with one side zero, so TUTAR equals the non-zero side.
                void Satir(int hesapId, string aciklama, decimal borc, decimal alacak)
                {
                    using var c = new Microsoft.Data.SqlClient.SqlCommand(
                        @"INSERT INTO MUH_HESAPISL (FISID, HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR, BORC, ALACAK, DBORC, DALACAK)
                          VALUES (@FISID, @HESAP, @ACK, 'TL', 1, @TUTAR, @TUTAR, @BORC, @ALACAK, @BORC, @ALACAK)", con, tran);
                    c.Parameters.AddWithValue("@FISID",  fisId);
                    c.Parameters.AddWithValue("@HESAP",  hesapId);
                    c.Parameters.AddWithValue("@ACK",    aciklama);
                    c.Parameters.AddWithValue("@TUTAR",  borc + alacak);
                    c.Parameters.AddWithValue("@BORC",   borc);
                    c.Parameters.AddWithValue("@ALACAK", alacak);
                    c.ExecuteNonQuery();
                }

                try
                {
                    // The voucher number comes from a database function keyed by branch, the
                    // literal "Mahsup" and the date, and it runs inside the same transaction as
                    // the inserts.
                    using var fno = new Microsoft.Data.SqlClient.SqlCommand("SELECT dbo.FNMUH_FISNO_VER(@S, @T, @TARIH)", con, tran);
                    fno.Parameters.AddWithValue("@S", subeId);
                    fno.Parameters.AddWithValue("@T", "Mahsup");
                    fno.Parameters.AddWithValue("@TARIH", tarih.Date);
                    fisNo = Convert.ToString(fno.ExecuteScalar()) ?? "";

                    // The header records type 41, source FATURA with the invoice id as the link,
                    // and GTOPLAM as its total; SCOPE_IDENTITY returns the new FISID for the
                    // lines.
                    using var fis = new Microsoft.Data.SqlClient.SqlCommand(
                        @"INSERT INTO MUH_FIS (FIRMAID, SUBEID, FISNO, FISTURID, FISTURU, TARIH, ENTKAYNAK, ENTKAYNAKID,
                             BELGENO, ACIKLAMA, DOVIZ, KUR, TOPLAM, DTOPLAM, FISDURUMID, SIL, DETAYLIENTEGRE, ADD_DATE, ADD_USERID)
                      VALUES (@F, @SUBE, @FISNO, 41, N'Mahsup', @TARIH, 'FATURA', @ENTID,
                              @BELGE, @ACK, 'TL', 1, @TUTAR, @TUTAR, 0, 0, 1, GETDATE(), @U);
                      SELECT CAST(SCOPE_IDENTITY() AS INT)", con, tran);
                    fis.Parameters.AddWithValue("@F", oturum.FirmaId);
                    fis.Parameters.AddWithValue("@SUBE", subeId);
                    fis.Parameters.AddWithValue("@FISNO", fisNo);
                    fis.Parameters.AddWithValue("@TARIH", tarih.Date);
                    fis.Parameters.AddWithValue("@ENTID", fatId);
                    fis.Parameters.AddWithValue("@BELGE", fatNo);
                    fis.Parameters.AddWithValue("@ACK", $"{fatNo} Nolu {yon.Value.Ad} Muhasebe Fişi");
                    fis.Parameters.AddWithValue("@TUTAR", genelToplam);
                    fis.Parameters.AddWithValue("@U", oturum.NovaUserId);
                    fisId = Convert.ToInt32(fis.ExecuteScalar());

                    // In every direction, the current account sits on the side opposite the VAT
                    // and item lines, and each side sums to GTOPLAM.
                    if (yon.Value.CariBorclu) Satir(cariHesapId, $"{fatNo} Nolu Fatura", genelToplam, 0m);
                    else                      Satir(cariHesapId, $"{fatNo} Nolu Fatura", 0m, genelToplam);
                    foreach (var (hId, tutar) in borcKdv)
                        if (yon.Value.KdvBorclu) Satir(hId, $"{fatNo} Nolu Fatura KDV", tutar, 0m);
                        else                     Satir(hId, $"{fatNo} Nolu Fatura KDV", 0m, tutar);
                    // Item totals of zero are skipped so no empty posting lines are written.
                    foreach (var (hId, tutar) in borcKalem)
                        if (tutar != 0m)
                            if (yon.Value.KalemBorclu) Satir(hId, $"{fatNo} Nolu Fatura", tutar, 0m);
                            else                       Satir(hId, $"{fatNo} Nolu Fatura", 0m, tutar);

                    // Setting FISIVAR makes a later run reject this invoice at the already-posted
                    // check.
                    using var upd = new Microsoft.Data.SqlClient.SqlCommand(
                        "UPDATE FATURA SET FISIVAR=1, MUHFC=1, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FATID=@ID AND FIRMAID=@F", con, tran);
                    upd.Parameters.AddWithValue("@U", oturum.NovaUserId);
                    upd.Parameters.AddWithValue("@ID", fatId);
                    upd.Parameters.AddWithValue("@F", oturum.FirmaId);
                    upd.ExecuteNonQuery();

                    // Nothing is committed until the header, every line and the flag update
                    // succeed; any failure rolls back all of them and returns the error text.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    return new FaturaMuhasebeSonuc(fatId, fatNo, false, $"Fiş yazılamadı: {ex.Message}");
                }
            }

            // The log entry is written only after a successful commit, when fisId and fisNo are
            // both set.
            Data.LogServis.Ekle("MUH_FIS", fisId, $"{fatNo} Nolu Fatura Muhasebe Fişi \\ {genelToplam:N2} TL");
            return new FaturaMuhasebeSonuc(fatId, fatNo, true, "Muhasebeleşti (Fiş No: " + fisNo + ").");
        }

        /// <summary>
        /// Returns the account in the given column from the firm's lowest-id active KDVTANIM row
        /// whose rate is within 0.01 of the requested one. A missing row or a NULL value gives 0,
        /// which sends the caller to the default account.
        /// </summary>
        private static int KdvHesabiBul(int firmaId, decimal oran, string kolon)
        {
            object? o = Data.SpHelper.Skaler(
                $@"SELECT TOP 1 {kolon} FROM KDVTANIM WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ABS(ISNULL(ORAN,0)-@ORAN)<0.01
               ORDER BY KDVTANIMID", ("@F", firmaId), ("@ORAN", oran));
            return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
        }

        /// <summary>"HESAPID|HESAPKOD|AD" formatındaki Parametreler değeri.</summary>
        private static int VarsayilanHesap()
        {
            // Splits into at most three parts; only a value with all three parts and an integer
            // first part counts. For example, "42|K|Ad" gives 42, while "42" alone or an empty
            // value gives 0.
            var p = Data.ParamServis.Metin("FaturaVarsayilanHesap", "").Split('|', 3);
            return p.Length == 3 && int.TryParse(p[0], out int id) ? id : 0;
        }
    }
}
