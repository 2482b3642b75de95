/*
 * Holds the rental car model and its data access, plus the rental header and service-line data
 * classes. RentCarAracServis lists cars by soft-delete status, saves a car after a duplicate-plate
 * check, soft-deletes it, and checks whether a car is free by looking for overlapping rentals in
 * RENTCAR_KIRALAMA. Every query reads the firm, branch and user from the session at call time and
 * filters on the firm. RentCarKiralama computes its totals and status text from its own fields,
 * and RentCarKiralamaHizmet only carries one service line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.RentCar
{
    /// <summary>Rent a Car aracı.</summary>
    public sealed class RentCarArac
    {
        public int Id, KoltukSayisi, Km;
        public string Plaka = "", Marka = "", Model = "", ModelYili = "", Renk = "", Vites = "", YakitTipi = "", Kategori = "";
        public string SasiNo = "", MotorNo = "";
        public decimal GunlukUcret;
        /// <summary>
        /// Null means no weekly or monthly price is stored, which is kept apart from a price of
        /// zero; GunlukUcret is always a value.
        /// </summary>
        public decimal? HaftalikUcret, AylikUcret;
        public string Dvz = "TL";
        /// <summary>
        /// Sahiplik 1 marks a car from an outside source, the DisKaynakMi check; zero ids for
        /// account and region are saved as NULL by AracKaydet.
        /// </summary>
        public int Sahiplik, DisKaynakHesapId, BolgeId;
        public string DisKaynakAdi = "", BolgeAdi = "";
        public bool Aktif = true;
        public string Notlar = "";

        /// <summary>
        /// Trim removes the joining space when Marka or Model is empty, so only the part that is
        /// present is shown.
        /// </summary>
        public string AracAdi => (Marka + " " + Model).Trim();
        public bool DisKaynakMi => Sahiplik == 1;
    }

    /// <summary>
    /// Rent a Car araç veritabanı erişimi ve müsaitlik kontrolü.
    /// </summary>
    public static class RentCarAracServis
    {
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int SubeId => Oturum.Kullanici.SubeId;
        private static int UserId => Oturum.Kullanici.NovaUserId;
        /// <summary>
        /// Same status mapping as in the car-entry service: Aktif is SIL 0 or NULL, Pasif is -1,
        /// and any other status matches all other values, including deleted rows marked -2.
        /// </summary>
        private static string SilKosul(KayitDurum d, string alias = "") => d switch
        {
            KayitDurum.Aktif => "ISNULL(" + alias + "SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(" + alias + "SIL,0)=-1",
            _ => "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)"
        };

        // ---------------- ARAÇLAR ----------------

        public static List<RentCarArac> Araclar(KayitDurum durum)
        {
            var l = new List<RentCarArac>();
            // NULL columns come back as empty text or zero, currency as TL and AKTIF as true,
            // while the weekly and monthly prices are selected without ISNULL so they can stay
            // null; cars are sorted by plate.
            DataTable t = SpHelper.SorguTablo(
                "SELECT a.ARACID, ISNULL(a.PLAKA,'') PLAKA, ISNULL(a.MARKA,'') MARKA, ISNULL(a.MODEL,'') MODEL,\n" +
                "                      ISNULL(a.MODELYILI,'') MODELYILI, ISNULL(a.RENK,'') RENK, ISNULL(a.VITES,'') VITES,\n" +
                "                      ISNULL(a.YAKITTIPI,'') YAKITTIPI, ISNULL(a.KATEGORI,'') KATEGORI,\n" +
                "                      ISNULL(a.KOLTUKSAYISI,0) KOLTUKSAYISI, ISNULL(a.SASINO,'') SASINO, ISNULL(a.MOTORNO,'') MOTORNO,\n" +
                "                      ISNULL(a.KM,0) KM, ISNULL(a.GUNLUKUCRET,0) GUNLUKUCRET, a.HAFTALIKUCRET, a.AYLIKUCRET,\n" +
                "                      ISNULL(a.DVZ,'TL') DVZ, ISNULL(a.SAHIPLIK,0) SAHIPLIK, ISNULL(a.DISKAYNAKADI,'') DISKAYNAKADI,\n" +
                "                      ISNULL(a.DISKAYNAKHESAPID,0) DISKAYNAKHESAPID, ISNULL(a.BOLGEID,0) BOLGEID,\n" +
                "                      ISNULL(g.BOLGE,'') BOLGEADI, ISNULL(a.AKTIF,1) AKTIF, ISNULL(a.NOTLAR,'') NOTLAR\n" +
                "               FROM RENTCAR_ARAC a WITH (NOLOCK)\n" +
                "               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=a.BOLGEID AND g.FIRMAID=a.FIRMAID\n" +
                "               WHERE a.FIRMAID=@F AND " + SilKosul(durum, "a.") + "\n" +
                "               ORDER BY a.PLAKA",
                ("@F", FirmaId));
            foreach (DataRow r in t.Rows)
                l.Add(new RentCarArac
                {
                    Id = DrUzanti.Tam(r, "ARACID"),
                    Plaka = DrUzanti.Str(r, "PLAKA"), Marka = DrUzanti.Str(r, "MARKA"), Model = DrUzanti.Str(r, "MODEL"),
                    ModelYili = DrUzanti.Str(r, "MODELYILI"), Renk = DrUzanti.Str(r, "RENK"), Vites = DrUzanti.Str(r, "VITES"),
                    YakitTipi = DrUzanti.Str(r, "YAKITTIPI"), Kategori = DrUzanti.Str(r, "KATEGORI"), KoltukSayisi = DrUzanti.Tam(r, "KOLTUKSAYISI"),
                    SasiNo = DrUzanti.Str(r, "SASINO"), MotorNo = DrUzanti.Str(r, "MOTORNO"),
                    Km = DrUzanti.Tam(r, "KM"), GunlukUcret = DrUzanti.Ondalik(r, "GUNLUKUCRET"),
                    HaftalikUcret = r["HAFTALIKUCRET"] != DBNull.Value ? DrUzanti.Ondalik(r, "HAFTALIKUCRET") : (decimal?)null,
                    AylikUcret = r["AYLIKUCRET"] != DBNull.Value ? DrUzanti.Ondalik(r, "AYLIKUCRET") : (decimal?)null,
                    Dvz = DrUzanti.Str(r, "DVZ"),
                    Sahiplik = DrUzanti.Tam(r, "SAHIPLIK"), DisKaynakAdi = DrUzanti.Str(r, "DISKAYNAKADI"),
                    DisKaynakHesapId = DrUzanti.Tam(r, "DISKAYNAKHESAPID"),
                    BolgeId = DrUzanti.Tam(r, "BOLGEID"), BolgeAdi = DrUzanti.Str(r, "BOLGEADI"),
                    Aktif = DrUzanti.Bool(r, "AKTIF"), Notlar = DrUzanti.Str(r, "NOTLAR"),
                });
            return l;
        }

        public static int AracKaydet(int id, string plaka, string marka, string model, string modelYili, string renk,
            string vites, string yakitTipi, string kategori, int koltukSayisi, string sasiNo, string motorNo,
            int km, decimal gunlukUcret, decimal? haftalikUcret, decimal? aylikUcret, string dvz,
            int sahiplik, string disKaynakAdi, int disKaynakHesapId, int bolgeId, bool aktif, string notlar)
        {
            // The plate is trimmed and upper-cased before both the check and the save, so " ab 12
            // " is stored and compared as "AB 12"; an empty result is rejected before any query.
            plaka = plaka.Trim().ToUpper();
            if (plaka.Length == 0) throw new Exception("Plaka boş olamaz.");
            // UPPER on the stored plate makes the match case-insensitive; ARACID<>@ID lets an
            // update keep its own plate, and only SIL 0 or NULL cars are checked, so a passive or
            // deleted car's plate can be reused.
            int say = Convert.ToInt32(SpHelper.Skaler(
                "SELECT COUNT(*) FROM RENTCAR_ARAC WITH (NOLOCK)\n" +
                "              WHERE FIRMAID=@F AND ARACID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(PLAKA)=@PLAKA",
                ("@F", FirmaId), ("@ID", id), ("@PLAKA", plaka)));
            if (say > 0) throw new Exception("“" + plaka + "” plakalı bir araç zaten var.");

            // Insert and update take the same set of values; zero or below ids for the outside
            // account and region become NULL, and a null string argument that is trimmed throws
            // before the query runs.
            if (id <= 0)
            {
                id = Convert.ToInt32(SpHelper.Skaler(
                    "INSERT INTO RENTCAR_ARAC (FIRMAID, SUBEID, PLAKA, MARKA, MODEL, MODELYILI, RENK, VITES, YAKITTIPI,\n" +
                    "                        KATEGORI, KOLTUKSAYISI, SASINO, MOTORNO, KM, GUNLUKUCRET, HAFTALIKUCRET, AYLIKUCRET, DVZ,\n" +
                    "                        SAHIPLIK, DISKAYNAKADI, DISKAYNAKHESAPID, BOLGEID, AKTIF, NOTLAR, SIL, ADD_DATE, ADD_USERID)\n" +
                    "                  VALUES (@F, @SUBE, @PLAKA, @MARKA, @MODEL, @MYILI, @RENK, @VITES, @YAKIT, @KATEGORI, @KOLTUK,\n" +
                    "                        @SASI, @MOTOR, @KM, @GUNLUK, @HAFTALIK, @AYLIK, @DVZ, @SAHIP, @DKADI, @DKHESAP, @BOLGE,\n" +
                    "                        @AKTIF, @NOTLAR, 0, GETDATE(), @U);\n" +
                    "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@PLAKA", plaka), ("@MARKA", marka.Trim()),
                    ("@MODEL", model.Trim()), ("@MYILI", modelYili.Trim()), ("@RENK", renk.Trim()),
                    ("@VITES", vites), ("@YAKIT", yakitTipi), ("@KATEGORI", kategori.Trim()), ("@KOLTUK", koltukSayisi),
                    ("@SASI", sasiNo.Trim()), ("@MOTOR", motorNo.Trim()), ("@KM", km),
                    ("@GUNLUK", gunlukUcret), ("@HAFTALIK", (object?)haftalikUcret ?? DBNull.Value),
                    ("@AYLIK", (object?)aylikUcret ?? DBNull.Value), ("@DVZ", dvz),
                    ("@SAHIP", sahiplik), ("@DKADI", disKaynakAdi.Trim()),
                    ("@DKHESAP", disKaynakHesapId > 0 ? (object)disKaynakHesapId : DBNull.Value),
                    ("@BOLGE", bolgeId > 0 ? (object)bolgeId : DBNull.Value), ("@AKTIF", aktif),
                    ("@NOTLAR", notlar.Trim()), ("@U", UserId)));
                LogServis.Ekle("RENTCAR_ARAC", id, "Rent a Car Aracı Eklendi \\ " + plaka);
            }
            else
            {
                // The watch is opened before the UPDATE and closed with DuzeltLogla after it; the
                // WHERE on FIRMAID means an id from another firm changes nothing.
                var log = LogServis.Izle("RENTCAR_ARAC", "ARACID", id);
                SpHelper.SorguCalistir(
                    "UPDATE RENTCAR_ARAC SET PLAKA=@PLAKA, MARKA=@MARKA, MODEL=@MODEL, MODELYILI=@MYILI, RENK=@RENK,\n" +
                    "                         VITES=@VITES, YAKITTIPI=@YAKIT, KATEGORI=@KATEGORI, KOLTUKSAYISI=@KOLTUK, SASINO=@SASI,\n" +
                    "                         MOTORNO=@MOTOR, KM=@KM, GUNLUKUCRET=@GUNLUK, HAFTALIKUCRET=@HAFTALIK, AYLIKUCRET=@AYLIK,\n" +
                    "                         DVZ=@DVZ, SAHIPLIK=@SAHIP, DISKAYNAKADI=@DKADI, DISKAYNAKHESAPID=@DKHESAP, BOLGEID=@BOLGE,\n" +
                    "                         AKTIF=@AKTIF, NOTLAR=@NOTLAR, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                    "                  WHERE ARACID=@ID AND FIRMAID=@F",
                    ("@PLAKA", plaka), ("@MARKA", marka.Trim()), ("@MODEL", model.Trim()), ("@MYILI", modelYili.Trim()),
                    ("@RENK", renk.Trim()), ("@VITES", vites), ("@YAKIT", yakitTipi), ("@KATEGORI", kategori.Trim()),
                    ("@KOLTUK", koltukSayisi), ("@SASI", sasiNo.Trim()), ("@MOTOR", motorNo.Trim()),
                    ("@KM", km), ("@GUNLUK", gunlukUcret), ("@HAFTALIK", (object?)haftalikUcret ?? DBNull.Value),
                    ("@AYLIK", (object?)aylikUcret ?? DBNull.Value), ("@DVZ", dvz), ("@SAHIP", sahiplik),
                    ("@DKADI", disKaynakAdi.Trim()),
                    ("@DKHESAP", disKaynakHesapId > 0 ? (object)disKaynakHesapId : DBNull.Value),
                    ("@BOLGE", bolgeId > 0 ? (object)bolgeId : DBNull.Value), ("@AKTIF", aktif), ("@NOTLAR", notlar.Trim()),
                    ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            return id;
        }

        public static void AracSil(int id, string plaka)
        {
            // Soft delete only: the row stays with SIL=-2 and drops out of Aktif and Pasif lists;
            // plaka is only used in the log text.
            SpHelper.SorguCalistir("UPDATE RENTCAR_ARAC SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ARACID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("RENTCAR_ARAC", id, "Rent a Car Aracı Silindi \\ " + plaka);
        }

        /// <summary>Araç tarih aralığında başka bir rezerve/aktif/blokaj kiralamayla çakışmıyorsa true.</summary>
        public static bool AracMusaitMi(int aracId, DateTime baslangic, DateTime bitis, int haricKiralamaId = 0)
        {
            // Two periods overlap when each starts before the other ends; full date-times are
            // compared, so a rental that ends at exactly the new start time does not clash.
            object? ic = SpHelper.Skaler(
                "SELECT TOP 1 KIRALAMAID FROM RENTCAR_KIRALAMA WITH (NOLOCK)\n" +
                "              WHERE FIRMAID=@F AND ARACID=@ARAC AND KIRALAMAID<>@ID\n" +
                "                AND DURUM IN (0,1,4) AND ISNULL(SIL,0)=0\n" +
                "                AND BASTARIHI < @BITIS AND BITTARIHI > @BASLANGIC",
                ("@F", FirmaId), ("@ARAC", aracId), ("@ID", haricKiralamaId),
                ("@BASLANGIC", baslangic), ("@BITIS", bitis));
            // TOP 1 stops at the first clash; no row gives null, which means the car is free.
            return ic is null;
        }
    }

    /// <summary>Kiralama başlığı.</summary>
    public sealed class RentCarKiralama
    {
        public int Id, AracId, MusteriId;
        public string AracPlaka = "", AracAdi = "", MusteriAdi = "", MusteriTel = "";
        public DateTime BasTarihi, BitTarihi;
        public DateTime? GercekBitTarihi;
        public int OtelId, BolgeId, SoforId;
        public string OtelAdi = "", OdaNo = "", TeslimYeri = "", IadeYeri = "", BolgeAdi = "", SoforAdi = "";
        /// <summary>
        /// GunSayisi is a decimal, so it can hold part-days.
        /// </summary>
        public decimal GunlukUcret, GunSayisi, KiraTutari, HizmetTutari, Kapora, Odenen;
        public string Dvz = "TL";
        public int CariId;
        public RentCarKiralamaDurum Durum;
        public int? KmBaslangic, KmBitis;
        public decimal CezaTutari;
        public string YakitBaslangic = "", YakitBitis = "", HasarNotu = "", Aciklama = "";
        public int? DepoFisId;

        /// <summary>
        /// Total is rent plus services plus penalty, for example 1000 + 200 + 50 = 1250.
        /// </summary>
        public decimal ToplamTutar => KiraTutari + HizmetTutari + CezaTutari;
        /// <summary>
        /// Deposit and payments are subtracted from the total: with 1250 total, 300 deposit and 500
        /// paid, 450 remains; overpayment gives a negative value.
        /// </summary>
        public decimal Kalan => ToplamTutar - Kapora - Odenen;
        /// <summary>
        /// A status value not listed here falls back to the enum member's name or, if it has none,
        /// its number.
        /// </summary>
        public string DurumAdi => Durum switch
        {
            RentCarKiralamaDurum.Rezerve => "Rezerve",
            RentCarKiralamaDurum.Aktif => "Aktif (Kirada)",
            RentCarKiralamaDurum.Tamamlandi => "Tamamlandı",
            RentCarKiralamaDurum.Iptal => "İptal",
            RentCarKiralamaDurum.Blokaj => "Bakım/Blokaj",
            _ => Durum.ToString()
        };
    }

    /// <summary>Kiralamaya eklenen hizmet kalemi.</summary>
    public sealed class RentCarKiralamaHizmet
    {
        public int Id, KiralamaId;
        public string Aciklama = "";
        public decimal Tutar;
    }
}
