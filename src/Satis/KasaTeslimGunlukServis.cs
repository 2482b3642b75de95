/*
 * Serves a daily cash-handover view for the session user's firm and branch. Hazirla calls the
 * stored procedure for a date. Listele maps that date's KASATESLIM rows into KasaTeslimGunlukSatir
 * objects. Kaydet writes the edited received amounts back one row at a time, with change logging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // Kasa teslim günlük dökümü: önce PRL_MARKETKASAISLE3 çalıştırılır, sonra o tarihe ait
    // KASATESLIM satırları listelenir; alınan tutarlar (NAKITA/KKARTIA/TLTUTAR/KASAACIKFAZLA) kaydedilir.
    public sealed class KasaTeslimGunlukSatir
    {
        public int Id;
        /// <summary>
        /// These are read from NAKITT, KKARTIT and ACIKHESAP, and Kaydet never writes them back.
        /// </summary>
        public decimal NakitSatis, KartSatis, CariSatis;
        /// <summary>
        /// These are read from the CNAKIT and CKKARTI collection and payment columns and are
        /// display-only.
        /// </summary>
        public decimal NakitTahsilat, NakitOdeme, KartTahsilat, KartOdeme;
        public decimal ToplamTahsilat;
        /// <summary>
        /// These four are the only values Kaydet updates, in the columns NAKITA, KKARTIA, TLTUTAR
        /// and KASAACIKFAZLA.
        /// </summary>
        public decimal NakitAlinan, KartAlinan, ToplamAlinan, AcikFazla;
        public string Yetkili = "";
    }

    public static class KasaTeslimGunlukServis
    {
        /// <summary>
        /// The date goes in as a yyyy-MM-dd string and the ids as strings. DETAYLI receives "EVET"
        /// or "HAYIR", and only RESMI is passed as a bool.
        /// </summary>
        public static void Hazirla(DateTime tarih, bool kasiyerBazli, bool resmi)
        {
            var k = Oturum.Kullanici;
            SpHelper.SpCalistir(Oturum.Dize, "PRL_MARKETKASAISLE3",
                ("@TARIH", tarih.ToString("yyyy-MM-dd")),
                ("@FIRMAID", k.FirmaId.ToString()), ("@SUBEID", k.SubeId.ToString()),
                ("@DETAYLI", kasiyerBazli ? "EVET" : "HAYIR"), ("@RESMI", resmi));
        }

        /// <summary>
        /// Matches TARIH exactly against the date part of tarih and skips rows with a non-zero SIL.
        /// ISNULL turns every missing amount into 0.
        /// </summary>
        public static List<KasaTeslimGunlukSatir> Listele(DateTime tarih)
        {
            var k = Oturum.Kullanici;
            var dt = SpHelper.SorguTablo(
                @"SELECT KASATESLIMID, ISNULL(YETKILI,'') AS YETKILI,
                     ISNULL(NAKITT,0) AS NAKITT, ISNULL(KKARTIT,0) AS KKARTIT, ISNULL(ACIKHESAP,0) AS ACIKHESAP,
                     ISNULL(CNAKITTAHSILAT,0) AS CNAKITTAHSILAT, ISNULL(CNAKITODEME,0) AS CNAKITODEME,
                     ISNULL(CKKARTITAHSILAT,0) AS CKKARTITAHSILAT, ISNULL(CKKARTIODEME,0) AS CKKARTIODEME,
                     ISNULL(TUTAR,0) AS TUTAR, ISNULL(NAKITA,0) AS NAKITA, ISNULL(KKARTIA,0) AS KKARTIA,
                     ISNULL(TLTUTAR,0) AS TLTUTAR, ISNULL(KASAACIKFAZLA,0) AS KASAACIKFAZLA
              FROM KASATESLIM WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID AND ISNULL(SIL,0)=0 AND TARIH=@TARIH
              ORDER BY YETKILI", ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId), ("@TARIH", tarih.Date));
            var list = new List<KasaTeslimGunlukSatir>();
            foreach (DataRow r in dt.Rows)
                list.Add(new KasaTeslimGunlukSatir
                {
                    Id = DrUzanti.Tam(r, "KASATESLIMID"),
                    Yetkili = DrUzanti.Str(r, "YETKILI", "").Trim(),
                    NakitSatis = DrUzanti.Ondalik(r, "NAKITT"),
                    KartSatis = DrUzanti.Ondalik(r, "KKARTIT"),
                    CariSatis = DrUzanti.Ondalik(r, "ACIKHESAP"),
                    NakitTahsilat = DrUzanti.Ondalik(r, "CNAKITTAHSILAT"),
                    NakitOdeme = DrUzanti.Ondalik(r, "CNAKITODEME"),
                    KartTahsilat = DrUzanti.Ondalik(r, "CKKARTITAHSILAT"),
                    KartOdeme = DrUzanti.Ondalik(r, "CKKARTIODEME"),
                    ToplamTahsilat = DrUzanti.Ondalik(r, "TUTAR"),
                    NakitAlinan = DrUzanti.Ondalik(r, "NAKITA"),
                    KartAlinan = DrUzanti.Ondalik(r, "KKARTIA"),
                    ToplamAlinan = DrUzanti.Ondalik(r, "TLTUTAR"),
                    AcikFazla = DrUzanti.Ondalik(r, "KASAACIKFAZLA"),
                });
            return list;
        }

        /// <summary>
        /// No transaction is opened here, so an exception partway through leaves earlier rows
        /// already updated. For each row, the tracker is obtained before the UPDATE and DuzeltLogla
        /// is called after it. The firm and branch conditions stop an id from another branch from
        /// being changed.
        /// </summary>
        public static void Kaydet(IEnumerable<KasaTeslimGunlukSatir> satirlar)
        {
            var k = Oturum.Kullanici;
            foreach (var s in satirlar)
            {
                var izle = LogServis.Izle("KASATESLIM", "KASATESLIMID", s.Id);
                SpHelper.SorguCalistir(
                    @"UPDATE KASATESLIM SET NAKITA=@NA, KKARTIA=@KA, TLTUTAR=@TL, KASAACIKFAZLA=@AF
                  WHERE KASATESLIMID=@ID AND FIRMAID=@FIRMAID AND SUBEID=@SUBEID",
                    ("@NA", s.NakitAlinan), ("@KA", s.KartAlinan), ("@TL", s.ToplamAlinan),
                    ("@AF", s.AcikFazla), ("@ID", s.Id), ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId));
                izle.DuzeltLogla(null);
            }
        }
    }
}
