/*
 * Posts a two-line ledger voucher for the open-account part of a sale, and later voids that
 * voucher when the sale is marked as invoiced. AcikSatisFisOlustur reads the sale's TUKETIMFIS row
 * and picks an income account through GelirHesabiBul. It then has FisYaz insert the MUH_FIS header
 * and its debit and credit lines, and stores the new voucher id in MUHFISID.
 * SatisFisiniFaturayaAktarildiIsaretle reads that same MUHFISID, sets SIL=-2 on the voucher and
 * sets MUHFC on the sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    public static class AcikHesapMuhasebeServis
    {
        public static void AcikSatisFisOlustur(int depofisid, decimal acikTutar, IReadOnlyList<SepetSatir> sepet)
        {
            // A zero or negative id or amount ends the call without writing anything.
            if (depofisid <= 0 || acikTutar <= 0) return;
            // Posting happens only when the AcikHesapFisOlustur parameter is true.
            if (!ParamServis.Bool("AcikHesapFisOlustur")) return;
            try
            {
                var k = Oturum.Kullanici;
                var dt = SpHelper.SorguTablo(@"SELECT HESAPID, TARIH, ISNULL(MUHFISID,0) AS MUHFISID
                  FROM TUKETIMFIS WHERE DEPOFISID=@D AND FIRMAID=@F", ("@D", depofisid), ("@F", k.FirmaId));
                if (dt.Rows.Count == 0) return;
                var r = dt.Rows[0];
                // A non-zero MUHFISID means a voucher was already posted for this sale, so
                // repeated calls do not post it twice.
                if (DrUzanti.Tam(r, "MUHFISID") > 0) return;
                int musteriHesapId = DrUzanti.Tam(r, "HESAPID");
                if (musteriHesapId <= 0)
                {
                    LogServis.Yaz("TUKETIMFIS", "UYARI", "Açık hesap satışında cari hesabı yok, fiş oluşturulamadı.", depofisid);
                    return;
                }
                // A null TARIH falls back to today's date.
                DateTime tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]!);

                int gelirHesapId = GelirHesabiBul(sepet);
                if (gelirHesapId <= 0)
                {
                    LogServis.Yaz("TUKETIMFIS", "UYARI", "Açık hesap satışında gelir hesabı belirlenemedi (Stok Grubu'nda Satış Hesap Kodu YOK, Parametreler'deki varsayılan da boş) — muhasebe fişi oluşturulmadı.", depofisid);
                    return;
                }

                int fisId = FisYaz(k.FirmaId, k.SubeId, k.NovaUserId, tarih, depofisid, musteriHesapId, gelirHesapId, acikTutar);
                // The id is stored only after FisYaz returns. If FisYaz throws, MUHFISID stays 0
                // and a later call tries again.
                SpHelper.SorguCalistir("UPDATE TUKETIMFIS SET MUHFISID=@M WHERE DEPOFISID=@D",
                    ("@M", fisId), ("@D", depofisid));
            }
            catch (Exception ex)
            {
                // Every exception is logged as a warning and swallowed, and the inner catch also
                // hides logging failures, so nothing reaches the caller.
                try { LogServis.Yaz("TUKETIMFIS", "UYARI", "Açık hesap muhasebe fişi oluşturulamadı: " + ex.Message, depofisid); } catch { }
            }
        }

        /// <summary>
        /// Takes the basket line with the largest Miktar*BirimFiyat. For example, with 2×10=20 and
        /// 1×30=30 the second line wins. It uses that product's stock-group MUHSATISHESAPID if it
        /// is positive, and otherwise the parameter default.
        /// </summary>
        private static int GelirHesabiBul(IReadOnlyList<SepetSatir> sepet)
        {
            if (sepet.Count > 0)
            {
                var anaUrun = System.Linq.Enumerable.First(
                    System.Linq.Enumerable.OrderByDescending(sepet, s => s.Miktar * s.BirimFiyat));

                object? gorunum = SpHelper.Skaler(
                    @"SELECT SG.MUHSATISHESAPID FROM STOK S WITH (NOLOCK)
                  LEFT JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID = S.GRUPID AND ISNULL(SG.SIL,0)=0
                  WHERE S.STOKID=@ID",
                    ("@ID", anaUrun.StokId));
                // A missing row, a NULL group, a deleted group or a non-positive id all fall
                // through to the default.
                if (gorunum is not null && gorunum != DBNull.Value && Convert.ToInt32(gorunum) > 0)
                    return Convert.ToInt32(gorunum);
            }

            string vars = ParamServis.Metin("AcikHesapVarsayilanGelirHesabi");
            var parca = vars.Split('|', 3);
            // The default must have exactly three '|'-separated parts with an integer first part,
            // so "120|a|b" gives 120. Anything else gives 0, which the caller treats as no
            // account.
            return (parca.Length == 3 && int.TryParse(parca[0], out int vid)) ? vid : 0;
        }

        private static int FisYaz(int firmaId, int subeId, int userId, DateTime tarih, int depofisid,
            int musteriHesapId, int gelirHesapId, decimal tutar)
        {
            string fisNo = FisServis.YeniFisNo();
            // The insert and SCOPE_IDENTITY run in one batch, so the scalar result is the new
            // header's identity value.
            string sql = @"INSERT INTO MUH_FIS (FIRMAID, SUBEID, FISNO, FISTURID, FISTURU, TARIH, ENTKAYNAK, ENTKAYNAKID,
                     BELGENO, ACIKLAMA, DOVIZ, KUR, TOPLAM, DTOPLAM, FISDURUMID, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @SUBE, @FISNO, 5, N'Borç Dekontu', @TARIH, 'TUKETIMFIS', @ENTID,
                      @BELGE, @ACK, 'TL', 1, @TUTAR, @TUTAR, 0, 0, GETDATE(), @U);
              SELECT CAST(SCOPE_IDENTITY() AS INT)";
            object sonuc = SpHelper.Skaler(sql,
                ("@F", firmaId), ("@SUBE", subeId), ("@FISNO", fisNo),
                ("@TARIH", tarih.Date), ("@ENTID", depofisid),
                ("@BELGE", depofisid.ToString()), ("@ACK", $"{depofisid} Nolu Satış Fişi — Açık Hesap"),
                ("@TUTAR", tutar), ("@U", userId));
            int fisId = Convert.ToInt32(sonuc!);

            // Writes one voucher line. TUTAR is borc+alacak, which equals the amount because each
            // call passes zero on one side.
            void Satir(int hesapId, string aciklama, decimal borc, decimal alacak)
            {
                SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL (FISID, HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR, BORC, ALACAK, DBORC, DALACAK)
              VALUES (@FISID, @HESAP, @ACK, 'TL', 1, @TUTAR, @TUTAR, @BORC, @ALACAK, @BORC, @ALACAK)",
                    ("@FISID", fisId), ("@HESAP", hesapId), ("@ACK", aciklama),
                    ("@TUTAR", borc + alacak), ("@BORC", borc), ("@ALACAK", alacak));
            }

            // The customer is debited and the income account credited with the same amount, so the
            // voucher balances.
            Satir(musteriHesapId, "Satış Fişi", tutar, 0);
            Satir(gelirHesapId, "Açık Hesap Satışı", 0, tutar);

            LogServis.Ekle("MUH_FIS", fisId, $"Açık Hesap Satış Fişi \\ {depofisid} Nolu Satış \\ {tutar:N2} TL");
            return fisId;
        }

        /// <summary>
        /// Kullanıcı cariden gerçek e-fatura/e-arşiv fişi oluşturmaya karar verdiğinde
        /// çağrılır. Açık Hesap için otomatik oluşmuş muhasebe fişini geçersiz sayar.
        /// </summary>
        public static void SatisFisiniFaturayaAktarildiIsaretle(int depofisid)
        {
            var k = Oturum.Kullanici;
            object? mfRaw = SpHelper.Skaler("SELECT ISNULL(MUHFISID,0) FROM TUKETIMFIS WHERE DEPOFISID=@D AND FIRMAID=@F",
                ("@D", depofisid), ("@F", k.FirmaId));
            // If no row is found, mfId becomes 0 and the voucher update is skipped.
            int mfId = mfRaw is null || mfRaw == DBNull.Value ? 0 : Convert.ToInt32(mfRaw);
            if (mfId > 0)
            {
                SpHelper.SorguCalistir("UPDATE MUH_FIS SET SIL=-2, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FISID=@ID AND FIRMAID=@F",
                    ("@U", k.NovaUserId), ("@ID", mfId), ("@F", k.FirmaId));
                LogServis.Sil("MUH_FIS", mfId, $"Faturaya aktarıldığı için otomatik silindi (Satış Fişi {depofisid})");
            }
            // MUHFC is set even when no voucher existed.
            SpHelper.SorguCalistir("UPDATE TUKETIMFIS SET MUHFC=1 WHERE DEPOFISID=@D AND FIRMAID=@F",
                ("@D", depofisid), ("@F", k.FirmaId));
        }
    }
}
