/*
 * Reads and writes accounting vouchers for the session user's firm. Voucher headers live in
 * MUH_FIS, their posting rows in MUH_HESAPISL, and the accounts they point at in MUH_HESAP.
 * Account lookups all map rows through HesapOku and voucher reads map through Oku, so those
 * queries must produce the column aliases the two mappers read. New vouchers go through a stored
 * procedure, while edits and soft deletes use direct UPDATE statements, and FisEkle, FisGuncelle
 * and FisSil log through LogServis after writing. Every query filters by the firm id read from
 * Oturum.Kullanici at call time.
 */
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Muhasebe fiş servisi (MUH_FIS + MUH_HESAPISL).
    /// </summary>
    public static class FisServis
    {
        /// <summary>
        /// Shared SELECT list for Listele. It expects F to alias MUH_FIS, HI a posting row, and MK
        /// and MH the two MUH_HESAP joins. Its column aliases match what Oku reads, except FISID
        /// and the quantity columns, which the caller adds around it.
        /// </summary>
        private const string FisKayitKolonlari =
            @"ISNULL(HI.ISLEMID,0) AS ISLEMID, ISNULL(F.FISTURID,0) AS FISTURID,
          ISNULL(F.FISNO,'') AS FISNO, F.TARIH,
          ISNULL(F.FISHESAPID,0) AS FISHESAPID,
          LTRIM(RTRIM(ISNULL(MK.KODU,''))) AS KHKODU,
          ISNULL(MK.ACIKLAMA, ISNULL(MK.UNVANI,'')) AS KHADI,
          ISNULL(HI.HESAPID,0) AS HESAPID,
          LTRIM(RTRIM(ISNULL(MH.KODU,''))) AS HKODU,
          ISNULL(MH.ACIKLAMA, ISNULL(MH.UNVANI,'')) AS HADI,
          (SELECT COUNT(*) FROM MUH_HESAPISL X WITH (NOLOCK) WHERE X.FISID=F.FISID) AS SATIRSAYISI,
          ISNULL(F.BELGENO,'') AS BELGENO, ISNULL(F.ACIKLAMA,'') AS ACIKLAMA,
          LTRIM(RTRIM(ISNULL(F.DOVIZ,'TL'))) AS DOVIZ, ISNULL(F.KUR,1) AS KUR,
          ISNULL(F.TOPLAM,0) AS TOPLAM, ISNULL(F.DTOPLAM,0) AS DTOPLAM,
          ISNULL(F.SUBEID,0) AS SUBEID, F.VADE,
          ISNULL(F.FISDURUMID,0) AS FISDURUMID,
          ISNULL(F.MASMERID,0) AS MASMERID, ISNULL(F.PROJEID,0) AS PROJEID,
          ISNULL(F.ISLEMGRUBU1,0) AS ISLEMGRUBU1";

        /// <summary>HI üzerindeki miktar / birim / birim fiyat kolonları.</summary>
        private const string MiktarBirimKolonlari =
            @"ISNULL(HI.MIKTAR,0) AS MIKTAR, LTRIM(RTRIM(ISNULL(HI.BIRIM,''))) AS BIRIM,
          ISNULL(HI.BIRIMFIYAT,0) AS BIRIMFIYAT";

        /// <summary>Miktar / birim / birim fiyat için sabit (boş) kolonlar.</summary>
        private const string MiktarBirimSabit =
            @"CAST(0 AS decimal(18,2)) AS MIKTAR, '' AS BIRIM, CAST(0 AS decimal(18,2)) AS BIRIMFIYAT";

        /// <summary>Planlı (kayıtlı, vadesi gelmiş) fiş filtresi.</summary>
        private const string PlanliFisWhere =
            "F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND ISNULL(F.FISDURUMID,0)=-1 AND F.VADE <= @SON";

        /// <summary>Bir sonraki fiş numarasını getirir; alınamazsa boş döner.</summary>
        public static string YeniFisNo()
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            try
            {
                // The procedure gets the firm and branch ids as strings. Only the FISNO of the
                // first returned row is used, and it is trimmed.
                var t = SpHelper.SpTablo("MOBIL_FIS_GETFISNO",
                    ("@FIRMAID", (object)F.FirmaId.ToString()), ("@SUBEID", (object)F.SubeId.ToString()));
                return t.Rows.Count > 0 ? DrUzanti.Str(t.Rows[0], "FISNO", "").Trim() : "";
            }
            catch
            {
                // Any exception inside the try yields an empty string instead of propagating, so
                // callers must treat "" as having no number.
                return "";
            }
        }

        /// <summary>
        /// Maps an account row for Hesaplar, HesapGetir and HesapAra. The SQL ISNULL only replaces
        /// NULL, so a DOVIZ that trims to empty, such as two spaces, is turned into "TL" here
        /// instead.
        /// </summary>
        private static FisHesap HesapOku(DataRow r)
        {
            var doviz = DrUzanti.Str(r, "DOVIZ", "");
            return new FisHesap(DrUzanti.Tam(r, "HESAPID", 0), DrUzanti.Str(r, "KODU", ""),
                DrUzanti.Str(r, "ADI", "").Trim(), doviz.Length > 0 ? doviz : "TL");
        }

        /// <summary>Verilen hesap tipindeki silinmemiş hesaplar.</summary>
        public static List<FisHesap> Hesaplar(int hesapTipId)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // Returns only active accounts of the given type for the firm, ordered by description.
            // There is no row cap here, unlike HesapAra.
            var t = SpHelper.SorguTablo(
                @"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) AS KODU,
                     ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AS ADI,
                     LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND HESAPTIPID=@TIP AND ISNULL(SIL,0)=0
              ORDER BY ACIKLAMA",
                ("@FIRMAID", (object)F.FirmaId), ("@TIP", (object)hesapTipId));
            var list = new List<FisHesap>();
            foreach (DataRow r in t.Rows) list.Add(HesapOku(r));
            return list;
        }

        /// <summary>Tek bir hesabı getirir; yoksa null döner.</summary>
        public static FisHesap? HesapGetir(int hesapId)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            var t = SpHelper.SorguTablo(
                @"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) AS KODU,
                     ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AS ADI,
                     LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND HESAPID=@ID AND ISNULL(SIL,0)=0",
                ("@FIRMAID", (object)F.FirmaId), ("@ID", (object)hesapId));
            // A missing, soft-deleted or other-firm account all give null.
            if (t.Rows.Count == 0) return null;
            return HesapOku(t.Rows[0]);
        }

        /// <summary>Açıklama veya koda göre hesap arar (en fazla 50 kayıt).</summary>
        public static List<FisHesap> HesapAra(string arama)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            var prm = new List<(string, object)> { ("@FIRMAID", (object)F.FirmaId) };
            // With blank search text only this base filter applies, so the first 50 active
            // accounts by description come back.
            string kosul = "FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0";
            if (!string.IsNullOrWhiteSpace(arama))
            {
                kosul += " AND (ACIKLAMA LIKE @ARA OR KODU LIKE @ARA)";
                // The term is trimmed and wrapped for a contains match on description or code, so
                // " 120 " becomes "%120%". It travels as a parameter; only the fixed condition
                // text is joined into the SQL.
                prm.Add(("@ARA", (object)("%" + arama.Trim() + "%")));
            }
            var t = SpHelper.SorguTablo(
                @"SELECT TOP 50 HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) AS KODU,
                      ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AS ADI,
                      LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ
               FROM MUH_HESAP WITH (NOLOCK)
               WHERE " + kosul + @"
               ORDER BY ACIKLAMA", prm.ToArray());
            var list = new List<FisHesap>();
            foreach (DataRow r in t.Rows) list.Add(HesapOku(r));
            return list;
        }

        /// <summary>
        /// Yeni fiş kaydeder (MOBIL_FIS_EKLE). Miktar / birim / birim fiyat verilmişse
        /// fişin satırlarına ayrıca yazılır. Kayıt dönmezse (0, "") döner.
        /// </summary>
        public static (int FisId, string FisNo) FisEkle(int hesapId, int fisHesapId, int fisTurId,
            string fisTuru, System.DateTime tarih, string belgeNo, string aciklama,
            string doviz, decimal kur, decimal tutarTl, decimal dovizTutar,
            int? fisDepoId = null, int? subeId = null, System.DateTime? vade = null,
            int fisDurumId = 0, int? masMerId = null, int? projeId = null, int? islemGrubu1Id = null, decimal? miktar = null, string birim = null, decimal? birimFiyat = null)
        {
            // Both the row account and the voucher's counter account go through
            // CariServis.UcHesapZorunlu before anything is written.
            CariServis.UcHesapZorunlu(new int?[] { hesapId, fisHesapId });

            // The session user is read on each call, so the firm and default branch follow the
            // current login.
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // A blank currency becomes TL, a rate of 0 or below becomes 1, and a foreign amount of
            // 0 or below copies the TL amount. For example, tutarTl 250 with dovizTutar 0 sends
            // DTUTAR 250. The branch falls back to the session's, dates go as yyyy-MM-dd strings,
            // and optional ids that are null or not positive are sent as null.
            var t = SpHelper.SpTablo("MOBIL_FIS_EKLE",
                ("@FIRMAID", (object)F.FirmaId), ("@SUBEID", (object)(subeId ?? F.SubeId)),
                ("@HESAPID", (object)hesapId), ("@FISHESAPID", (object)fisHesapId),
                ("@FISTURID", (object)fisTurId), ("@FISTURU", (object)(fisTuru ?? "")),
                ("@TARIH", (object)tarih.ToString("yyyy-MM-dd")), ("@BELGENO", (object)(belgeNo ?? "")),
                ("@ACIKLAMA", (object)(aciklama ?? "")),
                ("@DOVIZ", (object)(string.IsNullOrWhiteSpace(doviz) ? "TL" : doviz.Trim())),
                ("@KUR", (object)(kur <= 0 ? 1m : kur)),
                ("@TUTAR", (object)tutarTl),
                ("@DTUTAR", (object)(dovizTutar <= 0 ? tutarTl : dovizTutar)),
                ("@ADD_USERID", (object)F.NovaUserId),
                ("@FISDEPOID", (object)fisDepoId),
                ("@VADE", (object)vade?.ToString("yyyy-MM-dd")),
                ("@FISDURUMID", (object)fisDurumId),
                ("@MASMERID", (object)(masMerId is > 0 ? masMerId : null)),
                ("@PROJEID", (object)(projeId is > 0 ? projeId : null)),
                ("@ISLEMGRUBU1", (object)(islemGrubu1Id is > 0 ? islemGrubu1Id : null)));
            // With no result row there is no id to report, so the quantity update and the log
            // entry are both skipped.
            if (t.Rows.Count == 0) return (0, "");

            var r = t.Rows[0];
            // The column checks let a result without FISID or FISNO yield 0 or an empty number
            // instead of throwing.
            int fisId = r.Table.Columns.Contains("FISID") ? DrUzanti.Tam(r, "FISID", 0) : 0;
            string fisNo = r.Table.Columns.Contains("FISNO") ? DrUzanti.Str(r, "FISNO", "").Trim() : "";
            // Quantity data is written only when the insert produced an id and at least one of
            // amount, unit price or unit is set. The UPDATE covers every MUH_HESAPISL row of the
            // voucher, and any of the three left null is written as NULL. For example, passing
            // only birim "KG" stores NULL in MIKTAR and BIRIMFIYAT.
            if (fisId > 0 && (miktar is > 0 || birimFiyat is > 0 || !string.IsNullOrWhiteSpace(birim)))
                SpHelper.SorguCalistir(
                    "UPDATE MUH_HESAPISL SET MIKTAR=@M, BIRIM=@B, BIRIMFIYAT=@BF WHERE FISID=@ID",
                    ("@M", (object)miktar), ("@B", (object)(string.IsNullOrWhiteSpace(birim) ? null : birim.Trim())),
                    ("@BF", (object)birimFiyat), ("@ID", (object)fisId));
            // The entry is logged with the voucher id even when fisNo came back empty.
            LogServis.Yaz("MUH_FIS", "KAYDET", $"{fisTuru} Kaydedildi \\ Fiş No : {fisNo} \\ Tutar : {tutarTl:N2} TL \\ Hesap : {hesapId}", fisId);
            return (fisId, fisNo);
        }

        /// <summary>Fiş türü alacak tarafına mı yazılır? (1, 3 ve 6 alacak; diğerleri borç)</summary>
        public static bool AlacakMi(int fisTurId) => fisTurId is 1 or 3 or 6;

        /// <summary>Okunan satırı <see cref="FisKayit"/>'a çevirir (<see cref="FisGetir"/>, <see cref="Listele"/>).</summary>
        private static FisKayit Oku(DataRow r) =>
            new(DrUzanti.Tam(r, "FISID"), DrUzanti.Tam(r, "ISLEMID"), DrUzanti.Tam(r, "FISTURID"),
                DrUzanti.Str(r, "FISNO", "").Trim(), r["TARIH"] == System.DBNull.Value
                    ? System.DateTime.Today : System.Convert.ToDateTime(r["TARIH"]),
                DrUzanti.Tam(r, "FISHESAPID"),
                DrUzanti.Str(r, "KHKODU", ""), DrUzanti.Str(r, "KHADI", "").Trim(),
                DrUzanti.Tam(r, "HESAPID"), DrUzanti.Str(r, "HKODU", ""), DrUzanti.Str(r, "HADI", "").Trim(),
                DrUzanti.Tam(r, "SATIRSAYISI"),
                DrUzanti.Str(r, "BELGENO", "").Trim(), DrUzanti.Str(r, "ACIKLAMA", "").Trim(),
                DrUzanti.Str(r, "DOVIZ", ""), DrUzanti.Ondalik(r, "KUR", 0m),
                DrUzanti.Ondalik(r, "TOPLAM", 0m), DrUzanti.Ondalik(r, "DTOPLAM", 0m),
                DrUzanti.Tam(r, "SUBEID"),
                r["VADE"] == System.DBNull.Value ? System.DateTime.Today : System.Convert.ToDateTime(r["VADE"]),
                DrUzanti.Tam(r, "FISDURUMID"), DrUzanti.Tam(r, "MASMERID"), DrUzanti.Tam(r, "PROJEID"),
                DrUzanti.Tam(r, "ISLEMGRUBU1"), DrUzanti.Ondalik(r, "MIKTAR", 0m), DrUzanti.Str(r, "BIRIM", ""), DrUzanti.Ondalik(r, "BIRIMFIYAT", 0m));

        /// <summary>
        /// Silinmemiş bir fişi tek satırıyla getirir; verilen hesabın satırı öncelikli,
        /// yoksa ilk satır. Fiş yoksa null döner.
        /// </summary>
        /// <param name="hesapId">Öncelikli satırın hesabı; 0 ise ilk satır döner.</param>
        public static FisKayit? FisGetir(int fisId, int hesapId = 0)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // The inner JOIN to posting rows means a voucher with no rows returns null, just like
            // a missing one. The ORDER BY ranks the row whose account equals hesapId first, then
            // by lowest ISLEMID, and TOP 1 keeps that row. Its MIKTAR, BIRIM and BIRIMFIYAT are
            // real values, unlike the zeros Listele returns, while SATIRSAYISI still counts all
            // rows.
            var t = SpHelper.SorguTablo($@"SELECT TOP 1 F.FISID, ISNULL(HI.ISLEMID,0) AS ISLEMID, ISNULL(F.FISTURID,0) AS FISTURID,
          ISNULL(F.FISNO,'') AS FISNO, F.TARIH,
          ISNULL(F.FISHESAPID,0) AS FISHESAPID,
          LTRIM(RTRIM(ISNULL(MK.KODU,''))) AS KHKODU,
          ISNULL(MK.ACIKLAMA, ISNULL(MK.UNVANI,'')) AS KHADI,
          ISNULL(HI.HESAPID,0) AS HESAPID,
          LTRIM(RTRIM(ISNULL(MH.KODU,''))) AS HKODU,
          ISNULL(MH.ACIKLAMA, ISNULL(MH.UNVANI,'')) AS HADI,
          (SELECT COUNT(*) FROM MUH_HESAPISL X WITH (NOLOCK) WHERE X.FISID=F.FISID) AS SATIRSAYISI,
          ISNULL(F.BELGENO,'') AS BELGENO, ISNULL(F.ACIKLAMA,'') AS ACIKLAMA,
          LTRIM(RTRIM(ISNULL(F.DOVIZ,'TL'))) AS DOVIZ, ISNULL(F.KUR,1) AS KUR,
          ISNULL(F.TOPLAM,0) AS TOPLAM, ISNULL(F.DTOPLAM,0) AS DTOPLAM,
          ISNULL(F.SUBEID,0) AS SUBEID, F.VADE,
          ISNULL(F.FISDURUMID,0) AS FISDURUMID,
          ISNULL(F.MASMERID,0) AS MASMERID, ISNULL(F.PROJEID,0) AS PROJEID,
          ISNULL(F.ISLEMGRUBU1,0) AS ISLEMGRUBU1, ISNULL(HI.MIKTAR,0) AS MIKTAR, LTRIM(RTRIM(ISNULL(HI.BIRIM,''))) AS BIRIM,
          ISNULL(HI.BIRIMFIYAT,0) AS BIRIMFIYAT
              FROM MUH_FIS F WITH (NOLOCK)
              JOIN MUH_HESAPISL HI WITH (NOLOCK) ON HI.FISID = F.FISID
              LEFT JOIN MUH_HESAP MK WITH (NOLOCK) ON MK.HESAPID = F.FISHESAPID
              LEFT JOIN MUH_HESAP MH WITH (NOLOCK) ON MH.HESAPID = HI.HESAPID
              WHERE F.FISID=@ID AND F.FIRMAID=@F AND ISNULL(F.SIL,0)=0
              ORDER BY CASE WHEN HI.HESAPID=@H THEN 0 ELSE 1 END, HI.ISLEMID",
                ("@ID", fisId), ("@F", F.FirmaId), ("@H", hesapId));
            // Oku turns a NULL TARIH or VADE into today's date.
            return t.Rows.Count == 0 ? null : Oku(t.Rows[0]);
        }

        /// <summary>
        /// Fişin kaynak bilgisini okur: ENTKAYNAK, ENTKAYNAKID, FISTURID ve satır sayısı.
        /// Fiş yoksa ("", 0, 0, 0) döner.
        /// </summary>
        public static (string EntKaynak, int EntKaynakId, int FisTuruId, int SatirSayisi) FisKaynakBilgisi(int fisId)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // Unlike FisGetir, this query has no SIL filter, so a soft-deleted voucher still
            // reports its source. ENTKAYNAK and ENTKAYNAKID default to empty and 0.
            var t = SpHelper.SorguTablo(@"SELECT ISNULL(F.ENTKAYNAK,'') ENTKAYNAK, ISNULL(F.ENTKAYNAKID,0) ENTKAYNAKID,
                     ISNULL(F.FISTURID,0) FISTURID,
                     (SELECT COUNT(*) FROM MUH_HESAPISL X WITH (NOLOCK) WHERE X.FISID=F.FISID) SATIRSAYISI
              FROM MUH_FIS F WITH (NOLOCK) WHERE F.FISID=@ID AND F.FIRMAID=@F",
                ("@ID", fisId), ("@F", F.FirmaId));
            // A missing voucher, or one belonging to another firm, gives ("", 0, 0, 0).
            if (t.Rows.Count == 0) return ("", 0, 0, 0);
            var r = t.Rows[0];
            return (DrUzanti.Str(r, "ENTKAYNAK", ""), DrUzanti.Tam(r, "ENTKAYNAKID"),
                DrUzanti.Tam(r, "FISTURID"), DrUzanti.Tam(r, "SATIRSAYISI"));
        }

        /// <summary>
        /// Tarih aralığındaki fişleri (en fazla 2000) kayıt durumuna göre listeler.
        /// </summary>
        public static List<FisKayit> Listele(KayitDurum durum, System.DateTime tarih1, System.DateTime tarih2)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // OUTER APPLY takes the lowest-ISLEMID row, so vouchers without rows still appear with
            // ISLEMID and HESAPID 0. Quantities come from MiktarBirimSabit, so they are always
            // zero in this list. Dates compare as whole days and BETWEEN includes both ends. The
            // deletion filter for durum is built by TanimServis.SilKosul for the F alias. Rows
            // come newest first, capped at 2000.
            var t = SpHelper.SorguTablo(
                $@"SELECT TOP 2000 F.FISID, {FisKayitKolonlari}, {MiktarBirimSabit}
               FROM MUH_FIS F WITH (NOLOCK)
               OUTER APPLY (SELECT TOP 1 X.ISLEMID, X.HESAPID
                            FROM MUH_HESAPISL X WITH (NOLOCK)
                            WHERE X.FISID = F.FISID ORDER BY X.ISLEMID) HI
               LEFT JOIN MUH_HESAP MK WITH (NOLOCK) ON MK.HESAPID = F.FISHESAPID
               LEFT JOIN MUH_HESAP MH WITH (NOLOCK) ON MH.HESAPID = HI.HESAPID
               WHERE F.FIRMAID=@F AND F.TARIH BETWEEN @T1 AND @T2 AND {TanimServis.SilKosul(durum, "F")}
               ORDER BY F.TARIH DESC, F.FISID DESC",
                ("@F", F.FirmaId), ("@T1", tarih1.Date), ("@T2", tarih2.Date));
            var list = new List<FisKayit>();
            foreach (DataRow r in t.Rows) list.Add(Oku(r));
            return list;
        }

        /// <summary>
        /// Mevcut fişi ve okunan satırını günceller; değişiklikler loglanır.
        /// </summary>
        public static void FisGuncelle(FisKayit eski, int fisHesapId, System.DateTime tarih,
            string belgeNo, string aciklama, string doviz, decimal kur,
            decimal tutarTl, decimal dovizTutar, int subeId, System.DateTime vade,
            int fisDurumId, int masMerId, int projeId, int islemGrubu1Id,
            int fisTurId, string fisTuru, decimal? miktar = null, string birim = null, decimal? birimFiyat = null)
        {
            // Runs the same account check as FisEkle, using the row account held in eski.
            CariServis.UcHesapZorunlu(new int?[] { eski.HesapId, fisHesapId });

            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // The voucher type decides which side receives the amounts in the row update. Types 1,
            // 3 and 6 fill ALACAK and DALACAK; all others fill BORC and DBORC.
            bool alacak = AlacakMi(fisTurId);
            // Trackers for the header and for the single row read into eski are created before
            // either UPDATE and asked to log only after both have run.
            var fisIz = LogServis.Izle("MUH_FIS", "FISID", eski.FisId);
            var kalIz = LogServis.Izle("MUH_HESAPISL", "ISLEMID", eski.IslemId);

            // The header update applies the same currency, rate and foreign-total defaults as
            // FisEkle. A masMerId, projeId or islemGrubu1Id of 0 or below is stored as NULL. The
            // firm condition leaves another firm's voucher untouched.
            SpHelper.SorguCalistir(
                @"UPDATE MUH_FIS
              SET TARIH=@T, VADE=@V, SUBEID=@S, FISHESAPID=@KH, BELGENO=@B, ACIKLAMA=@A,
                  DOVIZ=@D, KUR=@K, TOPLAM=@TL, DTOPLAM=@DT,
                  FISDURUMID=@FD, MASMERID=@M, PROJEID=@P, ISLEMGRUBU1=@IG,
                  FISTURID=@FT, FISTURU=@FTU
              WHERE FISID=@ID AND FIRMAID=@F",
                ("@T", tarih.ToString("yyyy-MM-dd")), ("@V", vade.ToString("yyyy-MM-dd")),
                ("@S", subeId), ("@KH", fisHesapId), ("@B", belgeNo ?? ""), ("@A", aciklama ?? ""),
                ("@D", string.IsNullOrWhiteSpace(doviz) ? "TL" : doviz.Trim()),
                ("@K", kur <= 0 ? 1m : kur), ("@TL", tutarTl),
                ("@DT", dovizTutar <= 0 ? tutarTl : dovizTutar),
                ("@FD", fisDurumId), ("@M", masMerId > 0 ? masMerId : null),
                ("@P", projeId > 0 ? projeId : null), ("@IG", islemGrubu1Id > 0 ? islemGrubu1Id : null),
                ("@FT", fisTurId), ("@FTU", fisTuru ?? ""), ("@ID", eski.FisId),
                ("@F", F.FirmaId));
            // Only the row identified by eski.IslemId changes, so on a multi-row voucher the other
            // rows keep their old amounts. For example, fisTurId 3, tutarTl 100 and dovizTutar 0
            // give BORC 0, ALACAK 100, DBORC 0 and DALACAK 100. Unlike FisEkle, the quantity
            // fields are always written here, with null ones stored as NULL.
            SpHelper.SorguCalistir(
                @"UPDATE MUH_HESAPISL
              SET ACIKLAMA=@A, DOVIZ=@D, KUR=@K, TUTAR=@TL, DTUTAR=@DT,
                  BORC=@BORC, ALACAK=@ALACAK, DBORC=@DBORC, DALACAK=@DALACAK,
                  MIKTAR=@MK, BIRIM=@BR, BIRIMFIYAT=@BF
              WHERE ISLEMID=@IID AND FISID=@ID",
                ("@A", aciklama ?? ""), ("@D", string.IsNullOrWhiteSpace(doviz) ? "TL" : doviz.Trim()),
                ("@K", kur <= 0 ? 1m : kur), ("@TL", tutarTl),
                ("@DT", dovizTutar <= 0 ? tutarTl : dovizTutar),
                ("@MK", miktar), ("@BR", string.IsNullOrWhiteSpace(birim) ? null : birim.Trim()),
                ("@BF", birimFiyat),
                ("@BORC", alacak ? 0 : tutarTl), ("@ALACAK", alacak ? tutarTl : 0),
                ("@DBORC", alacak ? 0 : (dovizTutar <= 0 ? tutarTl : dovizTutar)),
                ("@DALACAK", alacak ? (dovizTutar <= 0 ? tutarTl : dovizTutar) : 0),
                ("@IID", eski.IslemId), ("@ID", eski.FisId));
            fisIz.DuzeltLogla(); kalIz.DuzeltLogla();
        }

        /// <summary>Fişi silindi olarak işaretler (SIL=-2) ve loglar.</summary>
        public static void FisSil(FisKayit f)
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // This is a soft delete: the header stays with SIL=-2, which the ISNULL(SIL,0)=0
            // filters in the other queries exclude. Posting rows are not touched.
            SpHelper.SorguCalistir("UPDATE MUH_FIS SET SIL=-2 WHERE FISID=@ID AND FIRMAID=@F",
                ("@ID", f.FisId), ("@F", F.FirmaId));
            // The log text uses the values in the passed record, not a fresh read.
            LogServis.Sil("MUH_FIS", f.FisId, $"Kayıt Silindi \\ Fiş No : {f.FisNo} \\ Tür : {f.FisTurId} \\ Tutar : {f.TutarTl:N2} TL");
        }

        /// <summary>Vadesi gelmiş planlı (FISDURUMID=-1) fiş.</summary>
        public sealed record PlanliFis(int FisId, string FisNo, string FisTuru,
            System.DateTime Vade, decimal TutarTl, int HesapId, string HesapKodu, string HesapAdi);

        /// <summary>
        /// Vadesi yarına kadar gelmiş planlı fişleri, ilk satırın hesabıyla birlikte listeler.
        /// </summary>
        public static List<PlanliFis> PlanliFisler()
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // The cutoff is tomorrow's date with <=, so a planned voucher due tomorrow is already
            // listed. The account shown comes from the lowest-ISLEMID row, and vouchers without
            // rows still appear with account 0.
            var t = SpHelper.SorguTablo(
                @"SELECT F.FISID, ISNULL(F.FISNO,'') AS FISNO, ISNULL(F.FISTURU,'') AS FISTURU,
                      F.VADE, ISNULL(F.TOPLAM,0) AS TOPLAM,
                      ISNULL(HI.HESAPID,0) AS HESAPID,
                      LTRIM(RTRIM(ISNULL(H.KODU,''))) AS HKODU,
                      ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) AS HADI
               FROM MUH_FIS F WITH (NOLOCK)
               OUTER APPLY (SELECT TOP 1 X.HESAPID FROM MUH_HESAPISL X WITH (NOLOCK)
                            WHERE X.FISID = F.FISID ORDER BY X.ISLEMID) HI
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = HI.HESAPID
               WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND ISNULL(F.FISDURUMID,0)=-1 AND F.VADE <= @SON
               ORDER BY F.VADE, F.FISNO",
                ("@F", F.FirmaId), ("@SON", System.DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")));
            var list = new List<PlanliFis>();
            // A NULL VADE maps to today, matching Oku.
            foreach (DataRow r in t.Rows)
                list.Add(new PlanliFis(DrUzanti.Tam(r, "FISID"), DrUzanti.Str(r, "FISNO", "").Trim(),
                    DrUzanti.Str(r, "FISTURU", ""),
                    r["VADE"] == System.DBNull.Value ? System.DateTime.Today : System.Convert.ToDateTime(r["VADE"]),
                    DrUzanti.Ondalik(r, "TOPLAM"), DrUzanti.Tam(r, "HESAPID"),
                    DrUzanti.Str(r, "HKODU", ""), DrUzanti.Str(r, "HADI", "").Trim()));
            return list;
        }

        /// <summary>Vadesi gelmiş planlı fiş sayısı.</summary>
        public static int PlanliFisSayisi()
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // Uses the same filter and cutoff as PlanliFisler, so on the same day and unchanged
            // data the count equals that list's length.
            var n = SpHelper.Skaler(
                @"SELECT COUNT(*) FROM MUH_FIS F WITH (NOLOCK) WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND ISNULL(F.FISDURUMID,0)=-1 AND F.VADE <= @SON",
                ("@F", F.FirmaId), ("@SON", System.DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")));
            // A null scalar result gives 0.
            return n == null ? 0 : System.Convert.ToInt32(n);
        }

        /// <summary>Kasa / Banka (hesap tipi 100/102) bakiyesi, (hesap tipi, döviz) çifti bazında.</summary>
        public sealed record KasaBankaBakiyeSatir(int HesapTipId, string Doviz, decimal Bakiye);

        /// <summary>
        /// Kasa / Banka hesaplarının bakiye toplamı, (hesap tipi, döviz) çifti bazında;
        /// TL hesaplarda BORC-ALACAK, dövizli hesaplarda DBORC-DALACAK toplanır.
        /// </summary>
        public static List<KasaBankaBakiyeSatir> KasaBankaBakiyeleri()
        {
            var F = ElmeMex.Masaustu.Auth.Oturum.Kullanici;
            // Balances come from dbo.FNCQ_QMUHMIZAN_FATURA from a fixed start through today,
            // joined to active type-100 and type-102 accounts and grouped by type and trimmed
            // currency. Accounts whose currency is blank or TL sum BORC minus ALACAK; all others
            // sum DBORC minus DALACAK. For example, a TL row with BORC 500 and ALACAK 200 adds
            // 300.
            var t = SpHelper.SorguTablo(
                @"SELECT H.HESAPTIPID, LTRIM(RTRIM(ISNULL(H.DOVIZ,'TL'))) AS DOVIZ,
                     SUM(CASE WHEN LTRIM(RTRIM(ISNULL(H.DOVIZ,'TL'))) IN ('', 'TL')
                              THEN ISNULL(HI.BORC,0)-ISNULL(HI.ALACAK,0)
                              ELSE ISNULL(HI.DBORC,0)-ISNULL(HI.DALACAK,0) END) AS BAKIYE
              FROM MUH_HESAP H WITH (NOLOCK)
              JOIN dbo.FNCQ_QMUHMIZAN_FATURA('2000-01-01', @T2, @FSTR) HI ON HI.HESAPID = H.HESAPID
              WHERE H.FIRMAID=@F AND H.HESAPTIPID IN (100, 102) AND ISNULL(H.SIL,0)=0
              GROUP BY H.HESAPTIPID, LTRIM(RTRIM(ISNULL(H.DOVIZ,'TL')))", ("@F", F.FirmaId),
                ("@T2", System.DateTime.Today.ToString("yyyy-MM-dd")), ("@FSTR", F.FirmaId.ToString()));

            var list = new List<KasaBankaBakiyeSatir>();
            foreach (DataRow r in t.Rows)
            {
                var doviz = DrUzanti.Str(r, "DOVIZ", "");
                // A blank group key is reported as TL. Because blank and TL currencies group
                // separately in SQL, one account type can yield two rows that both read TL.
                if (doviz.Length == 0) doviz = "TL";
                list.Add(new KasaBankaBakiyeSatir(DrUzanti.Tam(r, "HESAPTIPID"), doviz, DrUzanti.Ondalik(r, "BAKIYE")));
            }
            return list;
        }
    }
}
