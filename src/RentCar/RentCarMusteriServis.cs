/*
 * Reads, saves and soft-deletes rent-a-car customer records for the firm of the signed-in user,
 * using SQL text run through SpHelper. Each query reads the firm, branch and user ids from the
 * session at the moment it runs, and every query filters on that firm. SilKosul turns a KayitDurum
 * into the SIL filter used by the list query. A deleted record is only marked, with SIL set to -2,
 * so it stays visible when the list is asked for a state other than Aktif or Pasif. Inserts,
 * updates and deletes each write a LogServis entry after the database change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.RentCar
{
    /// <summary>
    /// Rent a Car müşteri rehberi servisi (RENTCAR_MUSTERI tablosu).
    /// Her metot oturumdan aldığı firma/kullanıcı bağlamıyla çalışır;
    /// tüm işlemler SpHelper ile yapılır.
    /// </summary>
    public static class RentCarMusteriServis
    {
        /// <summary>
        /// Read again on each access, so a change of session user takes effect on the next call
        /// without any reset.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int SubeId => Oturum.Kullanici.SubeId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        /// <summary>Proje standardı SIL filtre kalıbı (standart: ISNULL(SIL,0)).</summary>
        private static string SilKosul(KayitDurum d, string alias = "")
        {
            // Aktif matches SIL 0 or NULL and Pasif matches -1. Any other state matches every
            // remaining value, including the -2 that MusteriSil writes. The alias, if given, must
            // include its trailing dot, because it is placed directly before SIL.
            switch (d)
            {
                case KayitDurum.Aktif: return "ISNULL(" + alias + "SIL,0)=0";
                case KayitDurum.Pasif: return "ISNULL(" + alias + "SIL,0)=-1";
                default: return "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)";
            }
        }

        public static List<RentCarMusteri> Musteriler(KayitDurum durum)
        {
            var liste = new List<RentCarMusteri>();
            // The ISNULL wrappers let the string and CariId mappers below read plain values. The
            // two date columns are left nullable and are tested by type instead.
            var dt = SpHelper.SorguTablo(@"SELECT MUSTERIID, ISNULL(ADSOYAD,'') ADSOYAD, ISNULL(TCKIMLIKNO,'') TCKIMLIKNO,
                      ISNULL(PASAPORTNO,'') PASAPORTNO, ISNULL(UYRUK,'') UYRUK, DOGUMTARIHI,
                      ISNULL(TELEFON,'') TELEFON, ISNULL(EMAIL,'') EMAIL, ISNULL(ADRES,'') ADRES,
                      ISNULL(EHLIYETNO,'') EHLIYETNO, ISNULL(EHLIYETSINIFI,'') EHLIYETSINIFI, EHLIYETTARIHI,
                      ISNULL(CARIID,0) CARIID, ISNULL(NOTLAR,'') NOTLAR
               FROM RENTCAR_MUSTERI WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + SilKosul(durum) + @"
               ORDER BY ADSOYAD",
                ("@F", FirmaId));
            // An empty table gives an empty list, never null. DBNull in a date column fails the
            // `is DateTime` test and becomes a null DateTime?.
            foreach (DataRow d in dt.Rows)
                liste.Add(new RentCarMusteri
                {
                    Id = d.Tam("MUSTERIID"),
                    AdSoyad = d.Str("ADSOYAD"),
                    TcKimlikNo = d.Str("TCKIMLIKNO"),
                    PasaportNo = d.Str("PASAPORTNO"),
                    Uyruk = d.Str("UYRUK"),
                    DogumTarihi = d["DOGUMTARIHI"] is DateTime dg ? dg : (DateTime?)null,
                    Telefon = d.Str("TELEFON"),
                    Email = d.Str("EMAIL"),
                    Adres = d.Str("ADRES"),
                    EhliyetNo = d.Str("EHLIYETNO"),
                    EhliyetSinifi = d.Str("EHLIYETSINIFI"),
                    EhliyetTarihi = d["EHLIYETTARIHI"] is DateTime et ? et : (DateTime?)null,
                    CariId = d.Tam("CARIID"),
                    Notlar = d.Str("NOTLAR"),
                });
            return liste;
        }

        public static RentCarMusteri MusteriGetir(int id)
        {
            // The FIRMAID condition means an id that belongs to another firm behaves the same as
            // an id that does not exist.
            var dt = SpHelper.SorguTablo(@"SELECT MUSTERIID, ISNULL(ADSOYAD,'') ADSOYAD, ISNULL(TCKIMLIKNO,'') TCKIMLIKNO,
                     ISNULL(PASAPORTNO,'') PASAPORTNO, ISNULL(UYRUK,'') UYRUK, DOGUMTARIHI,
                     ISNULL(TELEFON,'') TELEFON, ISNULL(EMAIL,'') EMAIL, ISNULL(ADRES,'') ADRES,
                     ISNULL(EHLIYETNO,'') EHLIYETNO, ISNULL(EHLIYETSINIFI,'') EHLIYETSINIFI, EHLIYETTARIHI,
                     ISNULL(CARIID,0) CARIID, ISNULL(NOTLAR,'') NOTLAR
              FROM RENTCAR_MUSTERI WITH (NOLOCK) WHERE MUSTERIID=@ID AND FIRMAID=@F",
                ("@ID", id), ("@F", FirmaId));
            // Returns null when nothing matched, so callers must check for null before using the
            // result.
            if (dt.Rows.Count == 0) return null;
            var d = dt.Rows[0];
            return new RentCarMusteri
            {
                Id = d.Tam("MUSTERIID"),
                AdSoyad = d.Str("ADSOYAD"),
                TcKimlikNo = d.Str("TCKIMLIKNO"),
                PasaportNo = d.Str("PASAPORTNO"),
                Uyruk = d.Str("UYRUK"),
                DogumTarihi = d["DOGUMTARIHI"] is DateTime dg ? dg : (DateTime?)null,
                Telefon = d.Str("TELEFON"),
                Email = d.Str("EMAIL"),
                Adres = d.Str("ADRES"),
                EhliyetNo = d.Str("EHLIYETNO"),
                EhliyetSinifi = d.Str("EHLIYETSINIFI"),
                EhliyetTarihi = d["EHLIYETTARIHI"] is DateTime et ? et : (DateTime?)null,
                CariId = d.Tam("CARIID"),
                Notlar = d.Str("NOTLAR"),
            };
        }

        /// <summary>Müşteri ekler (id&lt;=0) veya günceller. Eklenen/güncellenen Id döner.</summary>
        public static int MusteriKaydet(int id, string adSoyad, string tcKimlikNo, string pasaportNo,
            string uyruk, DateTime? dogumTarihi, string telefon, string email, string adres,
            string ehliyetNo, string ehliyetSinifi, DateTime? ehliyetTarihi, int cariId, string notlar)
        {
            // Every string argument has Trim called on it, so none of them may be null. Ad Soyad
            // is required, and at least one of the TC Kimlik and Pasaport numbers must be
            // non-blank after trimming.
            adSoyad = adSoyad.Trim();
            if (adSoyad.Length == 0) throw new Exception("Ad Soyad boş olamaz.");
            if (tcKimlikNo.Trim().Length == 0 && pasaportNo.Trim().Length == 0)
                throw new Exception("TC Kimlik No ya da Pasaport No giriniz.");
            // A zero or negative id takes the insert path. Any positive id is treated as an
            // existing record.
            if (id <= 0)
            {
                // The INSERT and the SELECT run as one batch. SCOPE_IDENTITY returns the new
                // MUSTERIID created in that scope, and the call returns it as the result.
                string sql = @"INSERT INTO RENTCAR_MUSTERI (FIRMAID, SUBEID, ADSOYAD, TCKIMLIKNO, PASAPORTNO, UYRUK, DOGUMTARIHI,
                        TELEFON, EMAIL, ADRES, EHLIYETNO, EHLIYETSINIFI, EHLIYETTARIHI, CARIID, NOTLAR, SIL,
                        ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @AD, @TC, @PASAPORT, @UYRUK, @DOGUM, @TEL, @EMAIL, @ADRES, @EHNO, @EHSINIF,
                        @EHTARIH, @CARI, @NOTLAR, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)";
                // Dates are stored without their time part. A CariId of zero or less is written as
                // NULL, and reads turn it back into 0 through ISNULL.
                id = Convert.ToInt32(SpHelper.Skaler(sql,
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@AD", adSoyad), ("@TC", tcKimlikNo.Trim()),
                    ("@PASAPORT", pasaportNo.Trim()), ("@UYRUK", uyruk.Trim()),
                    ("@DOGUM", dogumTarihi.HasValue ? (object)dogumTarihi.Value.Date : DBNull.Value),
                    ("@TEL", telefon.Trim()), ("@EMAIL", email.Trim()), ("@ADRES", adres.Trim()),
                    ("@EHNO", ehliyetNo.Trim()), ("@EHSINIF", ehliyetSinifi.Trim()),
                    ("@EHTARIH", ehliyetTarihi.HasValue ? (object)ehliyetTarihi.Value.Date : DBNull.Value),
                    ("@CARI", cariId > 0 ? (object)cariId : DBNull.Value),
                    ("@NOTLAR", notlar.Trim()), ("@U", UserId)));
                LogServis.Ekle("RENTCAR_MUSTERI", id, "Rent a Car Müşterisi Eklendi \\ " + adSoyad);
            }
            else
            {
                // The log handle is obtained before the UPDATE runs and is finished with
                // DuzeltLogla after it, so this order must be kept around the change.
                var log = LogServis.Izle("RENTCAR_MUSTERI", "MUSTERIID", id);
                string sql = @"UPDATE RENTCAR_MUSTERI SET ADSOYAD=@AD, TCKIMLIKNO=@TC, PASAPORTNO=@PASAPORT, UYRUK=@UYRUK,
                         DOGUMTARIHI=@DOGUM, TELEFON=@TEL, EMAIL=@EMAIL, ADRES=@ADRES, EHLIYETNO=@EHNO,
                         EHLIYETSINIFI=@EHSINIF, EHLIYETTARIHI=@EHTARIH, CARIID=@CARI, NOTLAR=@NOTLAR,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE MUSTERIID=@ID AND FIRMAID=@F";
                // If no row matches both id and firm, nothing changes and the same id is still
                // returned. The add-record columns are left untouched, and only the edit columns
                // are set.
                SpHelper.SorguCalistir(sql,
                    ("@AD", adSoyad), ("@TC", tcKimlikNo.Trim()), ("@PASAPORT", pasaportNo.Trim()),
                    ("@UYRUK", uyruk.Trim()),
                    ("@DOGUM", dogumTarihi.HasValue ? (object)dogumTarihi.Value.Date : DBNull.Value),
                    ("@TEL", telefon.Trim()), ("@EMAIL", email.Trim()), ("@ADRES", adres.Trim()),
                    ("@EHNO", ehliyetNo.Trim()), ("@EHSINIF", ehliyetSinifi.Trim()),
                    ("@EHTARIH", ehliyetTarihi.HasValue ? (object)ehliyetTarihi.Value.Date : DBNull.Value),
                    ("@CARI", cariId > 0 ? (object)cariId : DBNull.Value),
                    ("@NOTLAR", notlar.Trim()), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla(null);
            }
            return id;
        }

        /// <summary>
        /// Performs a soft delete. The adSoyad argument is used only in the log text.
        /// </summary>
        public static void MusteriSil(int id, string adSoyad)
        {
            // SIL=-2 removes the row from the Aktif and Pasif lists and leaves it in the default
            // filter.
            SpHelper.SorguCalistir(
                "UPDATE RENTCAR_MUSTERI SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE MUSTERIID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("RENTCAR_MUSTERI", id, "Rent a Car Müşterisi Silindi \\ " + adSoyad);
        }
    }
}
