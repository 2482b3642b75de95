/*
 * Stores tour guides in T_REHBER and defines the TurRehber type they are read into. Listing is per
 * firm and record state, saving inserts or updates, and deleting is a soft delete. Every write is
 * logged through LogServis.
 */
using System.Collections.Generic;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur
{
    /// <summary>
    /// One guide row as filled by Rehberler. The text fields start empty rather than null.
    /// </summary>
    public sealed class TurRehber
    {
        public int Id;
        /// <summary>
        /// AcentaId is 0 when the guide has no agency, and AcentaUnvani then stays empty.
        /// </summary>
        public int AcentaId;
        public string AcentaUnvani = "";
        public string AdSoyad = "";
        public string Adres = "";
        public string Telefon = "";
        public string Email = "";
    }

    public static class TurRehberServis
    {
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int SubeId => Oturum.Kullanici.SubeId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        private static string SilKosul(KayitDurum d, string alias = "") => d switch
        {
            KayitDurum.Aktif => "ISNULL(" + alias + "SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(" + alias + "SIL,0)=-1",
            _ => "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)",
        };

        public static List<TurRehber> Rehberler(KayitDurum durum)
        {
            var liste = new List<TurRehber>();
            // The agency is joined on both id and firm, so a title from another firm's agency is
            // never shown. Rows are sorted by guide name.
            var t = SpHelper.SorguTablo(@"SELECT r.REHBERID, ISNULL(r.ACENTAID,0) ACENTAID, ISNULL(a.UNVANI,'') UNVANI,
                      ISNULL(r.ADSOYAD,'') ADSOYAD, ISNULL(r.ADRES,'') ADRES,
                      ISNULL(r.TELEFON,'') TELEFON, ISNULL(r.EMAIL,'') EMAIL
               FROM T_REHBER r WITH (NOLOCK)
               LEFT JOIN T_ACENTALAR a WITH (NOLOCK) ON a.ACENTALARID=r.ACENTAID AND a.FIRMAID=r.FIRMAID
               WHERE r.FIRMAID=@F AND " + SilKosul(durum, "r.") + @"
               ORDER BY r.ADSOYAD", ("@F", FirmaId));
            foreach (System.Data.DataRow r in t.Rows)
                liste.Add(new TurRehber
                {
                    Id = DrUzanti.Tam(r, "REHBERID"), AcentaId = DrUzanti.Tam(r, "ACENTAID"), AcentaUnvani = DrUzanti.Str(r, "UNVANI"),
                    AdSoyad = DrUzanti.Str(r, "ADSOYAD"), Adres = DrUzanti.Str(r, "ADRES"), Telefon = DrUzanti.Str(r, "TELEFON"), Email = DrUzanti.Str(r, "EMAIL"),
                });
            return liste;
        }

        public static int RehberKaydet(int id, int acentaId, string adSoyad, string adres, string telefon, string email)
        {
            // adres, telefon and email are trimmed as well, so none of these strings may be null.
            // Only the name must be non-empty.
            adSoyad = adSoyad.Trim();
            if (adSoyad.Length == 0) throw new System.Exception("Ad Soyad boş olamaz.");

            // A non-positive id inserts a row, and the new REHBERID from SCOPE_IDENTITY is
            // returned.
            if (id <= 0)
            {
                id = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO T_REHBER (FIRMAID, SUBEID, ACENTAID, ADSOYAD, ADRES, TELEFON, EMAIL, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @ACENTA, @AD, @ADRES, @TEL, @MAIL, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@ACENTA", acentaId), ("@AD", adSoyad),
                    ("@ADRES", adres.Trim()), ("@TEL", telefon.Trim()), ("@MAIL", email.Trim()), ("@U", UserId)));
                LogServis.Ekle("T_REHBER", id, "Tur Rehberi Eklendi \\ " + adSoyad);
            }
            else
            {
                // Izle runs before the UPDATE and DuzeltLogla after it; keep that order.
                var log = LogServis.Izle("T_REHBER", "REHBERID", id);
                // SUBEID is left unchanged on update. The FIRMAID condition makes an id from
                // another firm a no-op.
                SpHelper.SorguCalistir(@"UPDATE T_REHBER SET ACENTAID=@ACENTA, ADSOYAD=@AD, ADRES=@ADRES, TELEFON=@TEL, EMAIL=@MAIL,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE REHBERID=@ID AND FIRMAID=@F",
                    ("@ACENTA", acentaId), ("@AD", adSoyad), ("@ADRES", adres.Trim()), ("@TEL", telefon.Trim()),
                    ("@MAIL", email.Trim()), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla(null);
            }
            return id;
        }

        public static void RehberSil(int id, string adSoyad)
        {
            // SIL=-2 hides the guide from both the Aktif and Pasif lists. The log entry is written
            // whether or not a row matched.
            SpHelper.SorguCalistir("UPDATE T_REHBER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE REHBERID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("T_REHBER", id, "Tur Rehberi Silindi \\ " + adSoyad);
        }
    }
}
