/*
 * Keeps pitch definitions, reservations and their buffet item lines for the logged-in firm. Every
 * query on pitches and reservations filters on the session's FirmaId, and removal sets a SIL flag
 * instead of deleting rows. A reservation is first saved through RezervasyonKaydet, which checks
 * the full-hour rule and overlaps with SahaTamSaatZorunlu and SahaMusaitMi. Items are then added
 * with SatirEkle. HesapKapat turns the rental hours plus the item lines into one sale through
 * SatisServis.SatisKaydet and marks the reservation closed with the receipt id and the rent/buffet
 * split. HesapGeriAc cancels that receipt and reopens the reservation. The report methods read
 * date ranges, and OzetGetir combines three of those queries into totals and an occupancy
 * percentage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.HaliSaha
{
    // Halı Saha veri katmanı — FIRMAID şube izolasyonu, SIL=0/-2 silme deseni.
    // Kira satır ürünü: sahanın KIRASTOKID'i varsa o, yoksa ortak "SAHA_KIRA" stoğu
    // (yoksa ilk kullanımda otomatik oluşturulur).
    // Satış/iptal ortak altyapıdan: SatisServis.SatisKaydet / SatisServis.FisIptal.
    public static class HaliSahaServis
    {
        // Rezervasyon okuma sorgularındaki kira/büfe tutarı ve büfe toplamı kolonları.
        private const string OrtakKolonlar =
            ", Z.KIRATUTAR, Z.BUFETUTAR,\n" +
            "           ISNULL((SELECT SUM(MIKTAR*BFIYAT) FROM SAHA_REZERVASYON_SATIR\n" +
            "                   WHERE REZERVASYONID=Z.REZERVASYONID AND ISNULL(SIL,0)=0), 0) BUFETOPLAM";

        /// <summary>
        /// Both properties read Oturum.Kullanici on each access, so every query and audit column
        /// uses whoever is logged in at the moment of the call.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        // ---------------------------------------------------------------- SAHALAR ----

        public static List<SahaTanim> Sahalar(KayitDurum durum)
        {
            // The deletion filter comes from TanimServis.SilKosul with no table alias, because
            // SAHA is queried alone here; rows are ordered by SIRA, then by name.
            List<SahaTanim> liste = new List<SahaTanim>();
            DataTable dt = SpHelper.SorguTablo(
                "SELECT SAHAID, KODU, ADI, SAATLIKUCRET, KIRASTOKID, ISNULL(RENK,'') RENK, SIRA,\n" +
                "                      ISNULL(TAMSAATZORUNLU,0) TAMSAATZORUNLU\n" +
                "               FROM SAHA WITH (NOLOCK)\n" +
                "               WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum, "") + "\n" +
                "               ORDER BY SIRA, ADI",
                ("@F", FirmaId));
            foreach (DataRow r in dt.Rows)
            {
                // A NULL KIRASTOKID stays null, so HesapKapat falls back to the shared SAHA_KIRA
                // stock for this pitch; RENK and TAMSAATZORUNLU are ISNULLed in SQL, so missing
                // values arrive as empty text and false.
                liste.Add(new SahaTanim
                {
                    Id = DrUzanti.Tam(r, "SAHAID"),
                    Kodu = DrUzanti.Str(r, "KODU"),
                    Adi = DrUzanti.Str(r, "ADI"),
                    SaatlikUcret = DrUzanti.Ondalik(r, "SAATLIKUCRET"),
                    KiraStokId = r["KIRASTOKID"] == DBNull.Value ? (int?)null : DrUzanti.Tam(r, "KIRASTOKID"),
                    Renk = DrUzanti.Str(r, "RENK"),
                    Sira = DrUzanti.Tam(r, "SIRA"),
                    TamSaatZorunlu = DrUzanti.Bool(r, "TAMSAATZORUNLU")
                });
            }
            return liste;
        }

        public static int SahaKaydet(SahaTanim s)
        {
            // The name is trimmed before the length check, so a name of only spaces is rejected
            // too.
            string adi = s.Adi.Trim();
            if (adi.Length == 0) { throw new Exception("Saha adı boş olamaz."); }

            // An Id of zero or less means a new pitch; the INSERT and SELECT SCOPE_IDENTITY run in
            // one batch, so the returned id is the row just inserted.
            if (s.Id <= 0)
            {
                int id = Convert.ToInt32(
                    SpHelper.Skaler(
                        "INSERT INTO SAHA (FIRMAID, KODU, ADI, SAATLIKUCRET, KIRASTOKID, RENK, SIRA, TAMSAATZORUNLU, SIL, ADD_DATE, ADD_USERID)\n" +
                        "                  VALUES (@F, @KODU, @ADI, @UCRET, @KIRA, @RENK, @SIRA, @TAMSAAT, 0, GETDATE(), @U);\n" +
                        "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                        ("@F", FirmaId), ("@KODU", s.Kodu.Trim()), ("@ADI", adi), ("@UCRET", s.SaatlikUcret),
                        ("@KIRA", s.KiraStokId), ("@RENK", s.Renk.Trim()), ("@SIRA", s.Sira),
                        ("@TAMSAAT", s.TamSaatZorunlu), ("@U", UserId)));
                LogServis.Ekle("SAHA", id, "Saha Eklendi \\ " + adi);
                return id;
            }
            else
            {
                // The log watcher is taken before the UPDATE and DuzeltLogla is called after it,
                // so the edit log brackets exactly this change; keep that order if the update is
                // changed.
                LogIzleme izle = LogServis.Izle("SAHA", "SAHAID", s.Id);
                // FIRMAID is part of the WHERE clause, so an id belonging to another firm updates
                // nothing.
                SpHelper.SorguCalistir(
                    "UPDATE SAHA SET KODU=@KODU, ADI=@ADI, SAATLIKUCRET=@UCRET, KIRASTOKID=@KIRA, RENK=@RENK,\n" +
                    "                     SIRA=@SIRA, TAMSAATZORUNLU=@TAMSAAT, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                    "              WHERE SAHAID=@ID AND FIRMAID=@F",
                    ("@KODU", s.Kodu.Trim()), ("@ADI", adi), ("@UCRET", s.SaatlikUcret),
                    ("@KIRA", s.KiraStokId), ("@RENK", s.Renk.Trim()), ("@SIRA", s.Sira),
                    ("@TAMSAAT", s.TamSaatZorunlu), ("@U", UserId), ("@ID", s.Id), ("@F", FirmaId));
                izle.DuzeltLogla();
                return s.Id;
            }
        }

        public static void SahaSil(int id, string adi)
        {
            // Soft delete with SIL=-2; the row stays, so reservation queries that join SAHA
            // without a deletion filter still find the pitch name.
            SpHelper.SorguCalistir(
                "UPDATE SAHA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SAHAID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            // The name argument is used only in the log text.
            LogServis.Sil("SAHA", id, "Saha Silindi \\ " + adi);
        }

        /// <summary>Genel kira ürünü (KODU="SAHA_KIRA") — yoksa otomatik oluşturur.</summary>
        public static int? GenelKiraStokIdBul()
        {
            // Takes the first non-deleted stock card with code SAHA_KIRA for this firm.
            object? bul = SpHelper.Skaler(
                "SELECT TOP 1 STOKID FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND KODU='SAHA_KIRA' AND ISNULL(SIL,0)=0",
                ("@F", FirmaId));
            // When the query returns no row, a stock card is created and its new id is returned.
            return bul != null ? Convert.ToInt32(bul) : OtomatikSahaKiraStokuOlustur();
        }

        private static int OtomatikSahaKiraStokuOlustur()
        {
            // Looks for an active stock group named "Halı Saha", ignoring case.
            StokGrupTanim? grupTanim = TanimServis.Gruplar(KayitDurum.Aktif)
                .FirstOrDefault(g => string.Equals(g.Adi, "Halı Saha", StringComparison.OrdinalIgnoreCase));
            // If no such group exists, one is saved through GrupKaydet and its returned id is
            // used.
            int grupId = grupTanim?.Id ?? TanimServis.GrupKaydet(0, "", "Halı Saha", "");
            // The new card has code SAHA_KIRA, unit SAAT, 20% purchase and sales VAT and a fresh
            // barcode, and the same group id is used for GrupId and StokGrupId; a second call then
            // finds it through the SAHA_KIRA lookup.
            return StokKartServis.Ekle(new YeniStok
            {
                GrupId = grupId, StokGrupId = grupId, Kodu = "SAHA_KIRA", Adi = "Saha Kirası",
                Barkod = StokKartServis.YeniBarkod(), Birim = "SAAT",
                AlisKdv = 20m, SatisKdv = 20m, Dsatis = false
            });
        }

        // --------------------------------------------------------- REZERVASYON ----

        private static Rezervasyon Oku(DataRow r) => new Rezervasyon
        {
            Id = DrUzanti.Tam(r, "REZERVASYONID"),
            SahaId = DrUzanti.Tam(r, "SAHAID"),
            SahaAdi = DrUzanti.Str(r, "SAHAADI"),
            SahaSaatlikUcret = r["ABONEUCRET"] == DBNull.Value ? DrUzanti.Ondalik(r, "SAATLIKUCRET") : DrUzanti.Ondalik(r, "ABONEUCRET"),
            Tarih = (DateTime)r["TARIH"],
            Baslangic = (DateTime)r["BASLANGIC"],
            Bitis = (DateTime)r["BITIS"],
            CariId = r["CARIID"] == DBNull.Value ? (int?)null : DrUzanti.Tam(r, "CARIID"),
            MusteriAdi = DrUzanti.Str(r, "MUSTERIADI"),
            MusteriTel = DrUzanti.Str(r, "MUSTERITEL"),
            Durum = (RezervasyonDurum)DrUzanti.Tam(r, "DURUM"),
            DepoFisId = r["DEPOFISID"] == DBNull.Value ? (int?)null : DrUzanti.Tam(r, "DEPOFISID"),
            AboneId = r["ABONEID"] == DBNull.Value ? (int?)null : DrUzanti.Tam(r, "ABONEID"),
            Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
            KiraTutar = r["KIRATUTAR"] == DBNull.Value ? (decimal?)null : DrUzanti.Ondalik(r, "KIRATUTAR"),
            BufeTutar = r["BUFETUTAR"] == DBNull.Value ? (decimal?)null : DrUzanti.Ondalik(r, "BUFETUTAR"),
            BufeToplam = DrUzanti.Ondalik(r, "BUFETOPLAM")
        };

        public static List<Rezervasyon> RezervasyonlarGun(DateTime gun)
        {
            List<Rezervasyon> liste = new List<Rezervasyon>();
            // TARIH must equal the given day's date part; deleted rows and DURUM 3 rows (set by
            // RezervasyonIptal) are dropped, and rows are ordered by start time for the day view.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT Z.REZERVASYONID, Z.SAHAID, S.ADI SAHAADI, S.SAATLIKUCRET, Z.ABONEUCRET, Z.TARIH, Z.BASLANGIC, Z.BITIS,\n" +
                "                     Z.CARIID, Z.MUSTERIADI, Z.MUSTERITEL, Z.DURUM, Z.DEPOFISID, Z.ABONEID, Z.ACIKLAMA, Z.KIRATUTAR, Z.BUFETUTAR,\n" +
                "           ISNULL((SELECT SUM(MIKTAR*BFIYAT) FROM SAHA_REZERVASYON_SATIR\n" +
                "                   WHERE REZERVASYONID=Z.REZERVASYONID AND ISNULL(SIL,0)=0), 0) BUFETOPLAM\n" +
                "              FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "              JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID AND S.FIRMAID=Z.FIRMAID\n" +
                "              WHERE Z.FIRMAID=@F AND Z.TARIH=@TARIH AND ISNULL(Z.SIL,0)=0 AND Z.DURUM<>3\n" +
                "              ORDER BY Z.BASLANGIC",
                ("@F", FirmaId), ("@TARIH", gun.Date));
            // Oku maps each row; when ABONEUCRET is set it becomes the hourly price instead of the
            // pitch's SAATLIKUCRET, so HesapKapat bills subscription bookings at their own rate.
            foreach (DataRow r in dt.Rows) { liste.Add(Oku(r)); }
            return liste;
        }

        public static Rezervasyon? RezervasyonGetir(int id)
        {
            // There is no SIL or DURUM filter, so cancelled and deleted reservations can also be
            // fetched by id.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT Z.REZERVASYONID, Z.SAHAID, S.ADI SAHAADI, S.SAATLIKUCRET, Z.ABONEUCRET, Z.TARIH, Z.BASLANGIC, Z.BITIS,\n" +
                "                     Z.CARIID, Z.MUSTERIADI, Z.MUSTERITEL, Z.DURUM, Z.DEPOFISID, Z.ABONEID, Z.ACIKLAMA, Z.KIRATUTAR, Z.BUFETUTAR,\n" +
                "           ISNULL((SELECT SUM(MIKTAR*BFIYAT) FROM SAHA_REZERVASYON_SATIR\n" +
                "                   WHERE REZERVASYONID=Z.REZERVASYONID AND ISNULL(SIL,0)=0), 0) BUFETOPLAM\n" +
                "              FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "              JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID AND S.FIRMAID=Z.FIRMAID\n" +
                "              WHERE Z.REZERVASYONID=@ID AND Z.FIRMAID=@F",
                ("@ID", id), ("@F", FirmaId));
            // Returns null when the id does not exist or belongs to another firm.
            return dt.Rows.Count == 0 ? null : Oku(dt.Rows[0]);
        }

        /// <summary>Tüm rezervasyonlar (tarih bağımsız, en yeniden eskiye, en çok 2000 kayıt).</summary>
        public static List<Rezervasyon> RezervasyonlarListele(KayitDurum durum)
        {
            List<Rezervasyon> liste = new List<Rezervasyon>();
            // There is no DURUM filter here; which rows appear depends only on SilKosul for the
            // given durum, applied with alias Z, and at most 2000 rows come back, newest date and
            // start first.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT TOP 2000 Z.REZERVASYONID, Z.SAHAID, S.ADI SAHAADI, S.SAATLIKUCRET, Z.ABONEUCRET, Z.TARIH, Z.BASLANGIC, Z.BITIS,\n" +
                "                      Z.CARIID, Z.MUSTERIADI, Z.MUSTERITEL, Z.DURUM, Z.DEPOFISID, Z.ABONEID, Z.ACIKLAMA" + OrtakKolonlar + "\n" +
                "               FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "               JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID AND S.FIRMAID=Z.FIRMAID\n" +
                "               WHERE Z.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "Z") + "\n" +
                "               ORDER BY Z.TARIH DESC, Z.BASLANGIC DESC",
                ("@F", FirmaId));
            foreach (DataRow r in dt.Rows) { liste.Add(Oku(r)); }
            return liste;
        }

        /// <summary>Müşteri adı veya telefonunda geçen metne göre arama (en yeniden eskiye, en çok 200 kayıt).</summary>
        public static List<Rezervasyon> RezervasyonAra(string metin, DateTime? altSinir = null)
        {
            List<Rezervasyon> sonuc = new List<Rezervasyon>();
            // An empty or whitespace-only search returns an empty list without querying.
            string ara = metin.Trim();
            if (ara.Length == 0) { return sonuc; }

            // The text is wrapped in % signs, so it matches anywhere in the customer name or
            // phone.
            List<(string, object)> parametreler = new List<(string, object)> { ("@F", FirmaId), ("@ARA", "%" + ara + "%") };
            string ekKosul = "";
            // The lower date bound and its parameter are added only when altSinir is given; only
            // its date part is compared.
            if (altSinir.HasValue)
            {
                ekKosul = " AND Z.TARIH >= @ALT";
                parametreler.Add(("@ALT", altSinir.Value.Date));
            }

            DataTable dt = SpHelper.SorguTablo(
                "SELECT TOP 200 Z.REZERVASYONID, Z.SAHAID, S.ADI SAHAADI, S.SAATLIKUCRET, Z.ABONEUCRET, Z.TARIH, Z.BASLANGIC, Z.BITIS,\n" +
                "                      Z.CARIID, Z.MUSTERIADI, Z.MUSTERITEL, Z.DURUM, Z.DEPOFISID, Z.ABONEID, Z.ACIKLAMA" + OrtakKolonlar + "\n" +
                "               FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "               JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID AND S.FIRMAID=Z.FIRMAID\n" +
                "               WHERE Z.FIRMAID=@F AND ISNULL(Z.SIL,0)=0 AND Z.DURUM<>3\n" +
                "                 AND (Z.MUSTERIADI LIKE @ARA OR Z.MUSTERITEL LIKE @ARA)" + ekKosul + "\n" +
                "               ORDER BY Z.TARIH DESC, Z.BASLANGIC DESC",
                parametreler.ToArray());
            foreach (DataRow r in dt.Rows) { sonuc.Add(Oku(r)); }
            return sonuc;
        }

        // ------------------------------------------------- ÖZET RAPOR SORGULARI ----

        public sealed class SahaGelirOzet
        {
            public int SahaId;
            public string SahaAdi = "";
            public int RezSayisi;
            /// <summary>
            /// Sums BITIS minus BASLANGIC in minutes, including DURUM 4 rows that the reservation
            /// count leaves out.
            /// </summary>
            public int DoluDakika;
            public decimal SahaGeliri;
            public decimal EkstraGeliri;
            public decimal ToplamGeliri => SahaGeliri + EkstraGeliri;
        }

        public sealed class GunlukTrendSatir
        {
            public DateTime Tarih;
            public int RezSayisi;
            public decimal SahaGeliri;
            public decimal EkstraGeliri;
            public decimal ToplamGeliri => SahaGeliri + EkstraGeliri;
        }

        /// <summary>
        /// Filled by OzetGetir; the list fields start empty so a caller can read them even before
        /// data is set.
        /// </summary>
        public sealed class HaliSahaOzet
        {
            // Toplamlar (iptaller hariç)
            public int RezervasyonSayisi;
            public int TamamlananSayisi;
            /// <summary>
            /// Counts reservations in the Rezerve or Oynaniyor state.
            /// </summary>
            public int AcikSayisi;
            public int BlokajSayisi;
            public decimal SahaGeliri;
            public decimal EkstraGeliri;
            public decimal ToplamGeliri => SahaGeliri + EkstraGeliri;
            public decimal AcikTutar;                // henüz kapanmamış (AÇIK+OYNANIYOR) tahmini borç
            public decimal DolulukYuzde;             // dolu dakika / (saha sayısı × ajanda açık saatleri × gün sayısı) × 100

            public List<SahaGelirOzet> Sahalar = new List<SahaGelirOzet>();
            public List<GunlukTrendSatir> Trend = new List<GunlukTrendSatir>();
        }

        /// <summary>Saha bazında gelir, rezervasyon sayısı ve dolu dakika.</summary>
        public static List<SahaGelirOzet> SahaGelirOzetAralik(DateTime bas, DateTime bit)
        {
            List<SahaGelirOzet> liste = new List<SahaGelirOzet>();
            // The reservation filters sit in the LEFT JOIN's ON clause, so every non-deleted pitch
            // appears even with no bookings (zero count, minutes and income). BETWEEN includes
            // both end dates. For example, one 60-minute booking and one 120-minute DURUM 4 row
            // give REZSAYISI 1 and DOLUDAKIKA 180. Income comes only from KIRATUTAR and BUFETUTAR,
            // which HesapKapat writes.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT S.SAHAID, S.ADI SAHAADI,\n" +
                "                     COUNT(CASE WHEN Z.DURUM<>4 THEN Z.REZERVASYONID END) REZSAYISI,\n" +
                "                     ISNULL(SUM(DATEDIFF(MINUTE, Z.BASLANGIC, Z.BITIS)), 0) DOLUDAKIKA,\n" +
                "                     ISNULL(SUM(Z.KIRATUTAR), 0) SAHAGELIRI,\n" +
                "                     ISNULL(SUM(Z.BUFETUTAR), 0) EKSTRAGELIRI\n" +
                "              FROM SAHA S WITH (NOLOCK)\n" +
                "              LEFT JOIN SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "                     ON Z.SAHAID=S.SAHAID AND Z.FIRMAID=S.FIRMAID AND Z.TARIH BETWEEN @BAS AND @BIT\n" +
                "                    AND ISNULL(Z.SIL,0)=0 AND Z.DURUM<>3\n" +
                "              WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)=0\n" +
                "              GROUP BY S.SAHAID, S.ADI\n" +
                "              ORDER BY S.ADI",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date));
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new SahaGelirOzet
                {
                    SahaId = DrUzanti.Tam(r, "SAHAID"),
                    SahaAdi = DrUzanti.Str(r, "SAHAADI"),
                    RezSayisi = DrUzanti.Tam(r, "REZSAYISI"),
                    DoluDakika = DrUzanti.Tam(r, "DOLUDAKIKA"),
                    SahaGeliri = DrUzanti.Ondalik(r, "SAHAGELIRI"),
                    EkstraGeliri = DrUzanti.Ondalik(r, "EKSTRAGELIRI")
                });
            }
            return liste;
        }

        /// <summary>Günlük tarih bazında trend grafik noktası.</summary>
        public static List<GunlukTrendSatir> GunlukTrend(DateTime bas, DateTime bit)
        {
            List<GunlukTrendSatir> liste = new List<GunlukTrendSatir>();
            // Groups by reservation date, so days without any reservation are missing from the
            // list rather than appearing as zero.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT Z.TARIH,\n" +
                "                     COUNT(CASE WHEN Z.DURUM<>4 THEN Z.REZERVASYONID END) REZSAYISI,\n" +
                "                     ISNULL(SUM(Z.KIRATUTAR), 0) SAHAGELIRI,\n" +
                "                     ISNULL(SUM(Z.BUFETUTAR), 0) EKSTRAGELIRI\n" +
                "              FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "              WHERE Z.FIRMAID=@F AND Z.TARIH BETWEEN @BAS AND @BIT AND ISNULL(Z.SIL,0)=0 AND Z.DURUM<>3\n" +
                "              GROUP BY Z.TARIH\n" +
                "              ORDER BY Z.TARIH",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date));
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new GunlukTrendSatir
                {
                    Tarih = (DateTime)r["TARIH"],
                    RezSayisi = DrUzanti.Tam(r, "REZSAYISI"),
                    SahaGeliri = DrUzanti.Ondalik(r, "SAHAGELIRI"),
                    EkstraGeliri = DrUzanti.Ondalik(r, "EKSTRAGELIRI")
                });
            }
            return liste;
        }

        /// <summary>Tarih aralığındaki rezervasyonlar (iptaller hariç).</summary>
        public static List<Rezervasyon> RezervasyonlarAralik(DateTime bas, DateTime bit)
        {
            List<Rezervasyon> liste = new List<Rezervasyon>();
            // Same filter as the day view but across an inclusive date range, ordered by date and
            // start time.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT Z.REZERVASYONID, Z.SAHAID, S.ADI SAHAADI, S.SAATLIKUCRET, Z.ABONEUCRET, Z.TARIH, Z.BASLANGIC, Z.BITIS,\n" +
                "                     Z.CARIID, Z.MUSTERIADI, Z.MUSTERITEL, Z.DURUM, Z.DEPOFISID, Z.ABONEID, Z.ACIKLAMA, Z.KIRATUTAR, Z.BUFETUTAR,\n" +
                "           ISNULL((SELECT SUM(MIKTAR*BFIYAT) FROM SAHA_REZERVASYON_SATIR\n" +
                "                   WHERE REZERVASYONID=Z.REZERVASYONID AND ISNULL(SIL,0)=0), 0) BUFETOPLAM\n" +
                "              FROM SAHA_REZERVASYON Z WITH (NOLOCK)\n" +
                "              JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID AND S.FIRMAID=Z.FIRMAID\n" +
                "              WHERE Z.FIRMAID=@F AND Z.TARIH BETWEEN @BAS AND @BIT AND ISNULL(Z.SIL,0)=0 AND Z.DURUM<>3\n" +
                "              ORDER BY Z.TARIH, Z.BASLANGIC",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date));
            foreach (DataRow r in dt.Rows) { liste.Add(Oku(r)); }
            return liste;
        }

        public static HaliSahaOzet OzetGetir(DateTime bas, DateTime bit, int ajandaBaslangicSaat = 8,
            int ajandaBitisSaat = 24)
        {
            // Both bounds are cut to dates so the day count and the BETWEEN filters agree.
            bas = bas.Date;
            bit = bit.Date;

            List<SahaGelirOzet> sahalar = SahaGelirOzetAralik(bas, bit);
            List<Rezervasyon> rezler = RezervasyonlarAralik(bas, bit);
            List<GunlukTrendSatir> trend = GunlukTrend(bas, bit);

            // Hours the agenda is open, with wrap past midnight: 8 to 24 gives (16+24)%24=16, and
            // 10 to 2 gives (-8+24)%24=16.
            int ajandaSaat = ((ajandaBitisSaat - ajandaBaslangicSaat) + 24) % 24;
            // Equal start and end hours give 0, which is taken as a full 24-hour day.
            int toplamAcikSaat = ajandaSaat == 0 ? 24 : ajandaSaat;
            // Counts days inclusively: the 1st to the 7th gives 7. An end date before the start
            // gives zero or fewer days, so capacity is not positive and occupancy becomes 0.
            int gunSayisi = (bit - bas).Days + 1;
            // Capacity in minutes uses the number of non-deleted pitches: 3 pitches × 16 h × 60 ×
            // 7 days = 20160, so 5040 filled minutes give 25.0%.
            int kapasite = sahalar.Count * toplamAcikSaat * 60 * gunSayisi;
            int doluDakika = sahalar.Sum(s => s.DoluDakika);

            // Counts come from rezler, which joins SAHA without a deletion filter. Income comes
            // from sahalar, which covers only non-deleted pitches. AcikTutar sums Borc over open
            // and playing bookings, because those have no KIRATUTAR yet.
            return new HaliSahaOzet
            {
                RezervasyonSayisi = rezler.Count(r => r.Durum != RezervasyonDurum.Arizali),
                TamamlananSayisi = rezler.Count(r => r.Durum == RezervasyonDurum.Kapandi),
                AcikSayisi = rezler.Count(r => r.Durum == RezervasyonDurum.Rezerve || r.Durum == RezervasyonDurum.Oynaniyor),
                BlokajSayisi = rezler.Count(r => r.Durum == RezervasyonDurum.Arizali),
                SahaGeliri = sahalar.Sum(s => s.SahaGeliri),
                EkstraGeliri = sahalar.Sum(s => s.EkstraGeliri),
                AcikTutar = rezler.Where(r => r.Durum == RezervasyonDurum.Rezerve || r.Durum == RezervasyonDurum.Oynaniyor)
                                  .Sum(r => r.Borc),
                DolulukYuzde = kapasite > 0 ? Math.Round((decimal)doluDakika * 100m / kapasite, 1) : 0m,
                Sahalar = sahalar,
                Trend = trend
            };
        }

        public static int RezervasyonKaydet(Rezervasyon r)
        {
            // The end must be strictly after the start; equal times are rejected.
            if (r.Bitis <= r.Baslangic) { throw new Exception("Bitiş saati başlangıçtan sonra olmalı."); }
            // Arızalı (blokaj) kayıtlar tam saat kuralına tabi değil
            if (r.Durum != RezervasyonDurum.Arizali && r.Baslangic.Minute != 0 && SahaTamSaatZorunlu(r.SahaId))
                throw new Exception("Bu saha yalnız tam saatte (ör. 18:00) başlayan rezervasyon kabul ediyor.");
            // The booking's own id is excluded, so editing it does not collide with itself; new
            // bookings pass zero or less, which excludes nothing.
            if (!SahaMusaitMi(r.SahaId, r.Baslangic, r.Bitis, r.Id))
                throw new Exception("Bu saha ve saat aralığında çakışan bir rezervasyon var.");

            // DURUM is written only on insert; later status changes go through
            // RezervasyonDurumGuncelle, HesapKapat, HesapGeriAc or RezervasyonIptal.
            if (r.Id <= 0)
            {
                int id = Convert.ToInt32(
                    SpHelper.Skaler(
                        "INSERT INTO SAHA_REZERVASYON (FIRMAID, SAHAID, TARIH, BASLANGIC, BITIS, CARIID,\n" +
                        "                         MUSTERIADI, MUSTERITEL, DURUM, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)\n" +
                        "                  VALUES (@F, @SAHAID, @TARIH, @BASLANGIC, @BITIS, @CARIID,\n" +
                        "                          @MUSTERIADI, @MUSTERITEL, @DURUM, @ACIKLAMA, 0, GETDATE(), @U);\n" +
                        "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                        ("@F", FirmaId), ("@SAHAID", r.SahaId), ("@TARIH", r.Tarih.Date),
                        ("@BASLANGIC", r.Baslangic), ("@BITIS", r.Bitis), ("@CARIID", r.CariId),
                        ("@MUSTERIADI", r.MusteriAdi.Trim()), ("@MUSTERITEL", r.MusteriTel.Trim()),
                        ("@DURUM", (int)r.Durum), ("@ACIKLAMA", r.Aciklama.Trim()), ("@U", UserId)));
                // Log text looks like "Rezervasyon Eklendi \ 05.03.2024 18:00 - 19:00".
                LogServis.Ekle("SAHA_REZERVASYON", id, $"Rezervasyon Eklendi \\ {r.Baslangic:dd.MM.yyyy HH:mm} - {r.Bitis:HH:mm}");
                return id;
            }
            else
            {
                // The UPDATE leaves DURUM, DEPOFISID and the closed amounts untouched, so editing
                // a closed booking keeps its receipt link.
                LogIzleme izle = LogServis.Izle("SAHA_REZERVASYON", "REZERVASYONID", r.Id);
                SpHelper.SorguCalistir(
                    "UPDATE SAHA_REZERVASYON SET SAHAID=@SAHAID, TARIH=@TARIH, BASLANGIC=@BASLANGIC, BITIS=@BITIS,\n" +
                    "                     CARIID=@CARIID, MUSTERIADI=@MUSTERIADI, MUSTERITEL=@MUSTERITEL, ACIKLAMA=@ACIKLAMA,\n" +
                    "                     EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                    "              WHERE REZERVASYONID=@ID AND FIRMAID=@F",
                    ("@SAHAID", r.SahaId), ("@TARIH", r.Tarih.Date), ("@BASLANGIC", r.Baslangic),
                    ("@BITIS", r.Bitis), ("@CARIID", r.CariId), ("@MUSTERIADI", r.MusteriAdi.Trim()),
                    ("@MUSTERITEL", r.MusteriTel.Trim()), ("@ACIKLAMA", r.Aciklama.Trim()),
                    ("@U", UserId), ("@ID", r.Id), ("@F", FirmaId));
                izle.DuzeltLogla();
                return r.Id;
            }
        }

        /// <summary>Saha yalnız tam saatte başlayan rezervasyon mu kabul ediyor.</summary>
        internal static bool SahaTamSaatZorunlu(int sahaId)
        {
            // When no pitch matches for this firm, the query returns null and the rule is treated
            // as off.
            object? deger = SpHelper.Skaler(
                "SELECT ISNULL(TAMSAATZORUNLU,0) FROM SAHA WITH (NOLOCK) WHERE SAHAID=@S AND FIRMAID=@F",
                ("@S", sahaId), ("@F", FirmaId));
            return deger != null && Convert.ToBoolean(deger);
        }

        /// <summary>Sahada verilen aralıkla çakışan rezervasyon yoksa true.</summary>
        internal static bool SahaMusaitMi(int sahaId, DateTime baslangic, DateTime bitis, int haricRezId = 0)
        {
            // Two ranges overlap when each starts before the other ends, so 18:00–19:00 and
            // 19:00–20:00 can both exist, but 18:30–19:30 conflicts with either. Only DURUM 0, 1
            // and 4 block; closed (2) and cancelled (3) rows free the slot.
            return SpHelper.Skaler(
                "SELECT TOP 1 REZERVASYONID FROM SAHA_REZERVASYON WITH (NOLOCK)\n" +
                "              WHERE FIRMAID=@F AND SAHAID=@SAHAID AND REZERVASYONID<>@ID\n" +
                "                AND DURUM IN (0,1,4) AND ISNULL(SIL,0)=0\n" +
                "                AND BASLANGIC < @BITIS AND BITIS > @BASLANGIC",
                ("@F", FirmaId), ("@SAHAID", sahaId), ("@ID", haricRezId),
                ("@BASLANGIC", baslangic), ("@BITIS", bitis)) == null;
        }

        public static void RezervasyonDurumGuncelle(int id, RezervasyonDurum durum)
        {
            // Writes the given status without checking the current one and without a log entry.
            SpHelper.SorguCalistir(
                "UPDATE SAHA_REZERVASYON SET DURUM=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE REZERVASYONID=@ID AND FIRMAID=@F",
                ("@D", (int)durum), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        }

        public static void RezervasyonIptal(int id)
        {
            // Cancellation sets DURUM=3 and SIL=-1, which is a different value from the -2 used
            // for pitches; any DEPOFISID on the row is left unchanged.
            SpHelper.SorguCalistir(
                "UPDATE SAHA_REZERVASYON SET DURUM=3, SIL=-1, DEL_DATE=GETDATE(), DEL_USERID=@U\n" +
                "              WHERE REZERVASYONID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("SAHA_REZERVASYON", id, "Rezervasyon İptal Edildi");
        }

        // -------------------------------------------------------- ÜRÜN SATIRLARI ----

        public static List<RezervasyonSatirKayit> SatirlarGetir(int rezervasyonId)
        {
            List<RezervasyonSatirKayit> liste = new List<RezervasyonSatirKayit>();
            // Lines are filtered only by reservation id; the STOK join supplies the product name,
            // and rows come back in insertion order.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT Z.SATIRID, Z.REZERVASYONID, Z.STOKID, S.ADI STOKADI, Z.MIKTAR, Z.BFIYAT, Z.KDVORAN\n" +
                "              FROM SAHA_REZERVASYON_SATIR Z WITH (NOLOCK)\n" +
                "              JOIN STOK S WITH (NOLOCK) ON S.STOKID=Z.STOKID\n" +
                "              WHERE Z.REZERVASYONID=@R AND ISNULL(Z.SIL,0)=0\n" +
                "              ORDER BY Z.SATIRID",
                ("@R", rezervasyonId));
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new RezervasyonSatirKayit
                {
                    Id = DrUzanti.Tam(r, "SATIRID"),
                    RezervasyonId = DrUzanti.Tam(r, "REZERVASYONID"),
                    StokId = DrUzanti.Tam(r, "STOKID"),
                    StokAdi = DrUzanti.Str(r, "STOKADI"),
                    Miktar = DrUzanti.Ondalik(r, "MIKTAR"),
                    BFiyat = DrUzanti.Ondalik(r, "BFIYAT"),
                    KdvOran = DrUzanti.Ondalik(r, "KDVORAN")
                });
            }
            return liste;
        }

        public static int SatirEkle(int rezervasyonId, StokBilgi stok, decimal miktar)
        {
            // Aynı ürün aynı fiyatla varsa miktarı ekle
            object? var = SpHelper.Skaler(
                "SELECT TOP 1 SATIRID FROM SAHA_REZERVASYON_SATIR\n" +
                "              WHERE REZERVASYONID=@R AND STOKID=@STOKID AND BFIYAT=@BFIYAT AND ISNULL(SIL,0)=0",
                ("@R", rezervasyonId), ("@STOKID", stok.StokId), ("@BFIYAT", stok.SFiyat1));
            // Merges only when stock and current sale price both match. With 2 waters at 10 on the
            // bill, adding 1 at 10 gives one line of 3. After the price becomes 12, the same
            // addition opens a new 1 × 12 line.
            if (var != null)
            {
                int mevcutId = Convert.ToInt32(var);
                SpHelper.SorguCalistir(
                    "UPDATE SAHA_REZERVASYON_SATIR SET MIKTAR=MIKTAR+@M WHERE SATIRID=@ID",
                    ("@M", miktar), ("@ID", mevcutId));
                return mevcutId;
            }

            // Price and VAT are copied from StokBilgi when the line is added, so later stock price
            // changes do not alter lines already on the bill.
            return Convert.ToInt32(
                SpHelper.Skaler(
                    "INSERT INTO SAHA_REZERVASYON_SATIR (REZERVASYONID, STOKID, MIKTAR, BFIYAT, KDVORAN, EKLEME_TARIH, SIL)\n" +
                    "              VALUES (@R, @STOKID, @MIKTAR, @BFIYAT, @KDV, GETDATE(), 0);\n" +
                    "              SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@R", rezervasyonId), ("@STOKID", stok.StokId), ("@MIKTAR", miktar),
                    ("@BFIYAT", stok.SFiyat1), ("@KDV", stok.SatisKdv)));
        }

        public static void SatirSil(int satirId)
        {
            // A soft-deleted line drops out of SatirlarGetir and the BUFETOPLAM subquery, so it is
            // no longer billed.
            SpHelper.SorguCalistir("UPDATE SAHA_REZERVASYON_SATIR SET SIL=-1 WHERE SATIRID=@ID", ("@ID", satirId));
        }

        // ----------------------------------------------- HESAP KAPAT / GERİ AÇ ----

        /// <summary>
        /// Rezervasyonu kapatır: saha kirası+ürünler tek satış fişi + rezervasyon KAPANDI.
        /// Dönüş: kesilen FISID.
        /// </summary>
        public static int HesapKapat(Rezervasyon rez, IReadOnlyList<RezervasyonSatirKayit> satirlar,
            int islemtipi, decimal nakit, decimal karti, decimal acik, int cariid, out decimal net, out decimal brut)
        {
            (int? kiraStokId, decimal kiraKdv) = SahaKiraStokIdCoz(rez.SahaId);
            // The basket holds the rent line followed by the item lines, in the shape
            // SatisServis.SatisKaydet expects.
            var sepet = new List<SepetSatir>();
            decimal kiraTutari = 0m;

            // Duration in hours: 90 minutes gives 1.5.
            decimal saat = (decimal)(rez.Bitis - rez.Baslangic).TotalHours;
            // Rent is billed only when both the duration and the hourly price are positive;
            // otherwise the sale holds only buffet lines.
            if (saat > 0m && rez.SahaSaatlikUcret > 0m)
            {
                // The missing-stock error is raised only when there is rent to bill.
                int kiraStok = kiraStokId ?? throw new Exception(
                    $"“{rez.SahaAdi}” için saha kirası ürünü otomatik oluşturulamadı. Stok Kartı ekranından KODU=\"SAHA_KIRA\" bir ürün elle oluşturup tekrar deneyin.");
                // Quantity is rounded to two decimals first: 100 minutes is 1.6667 h, which
                // becomes 1.67, and at 500 per hour kiraTutari is 835.00.
                decimal miktar = Math.Round(saat, 2);
                sepet.Add(new SepetSatir
                {
                    StokId = kiraStok, Adi = rez.SahaAdi + " Kirası", Miktar = miktar,
                    BirimFiyat = rez.SahaSaatlikUcret, SFiyat1 = rez.SahaSaatlikUcret, Kdv = kiraKdv
                });
                kiraTutari = Math.Round(miktar * rez.SahaSaatlikUcret, 2, MidpointRounding.AwayFromZero);
            }

            // Item lines go in with the price and VAT stored when each line was added.
            foreach (RezervasyonSatirKayit s in satirlar)
            {
                sepet.Add(new SepetSatir
                {
                    StokId = s.StokId, Adi = s.StokAdi, Miktar = s.Miktar,
                    BirimFiyat = s.BFiyat, SFiyat1 = s.BFiyat, Kdv = s.KdvOran
                });
            }

            // Zero rent and no items would produce an empty receipt, so closing is refused.
            if (sepet.Count == 0) { throw new Exception("Kapatılacak tutar yok — saha saatlik ücreti 0 ve büfe satırı boş."); }

            brut = sepet.Sum(x => x.Brut);
            net = brut; // halı saha'da "genel iskonto" yok — brüt=net
            // The buffet amount is whatever remains after rent, so KIRATUTAR plus BUFETUTAR equals
            // the receipt's gross total.
            decimal bufe = brut - kiraTutari;

            // The receipt is saved first so that its id can be written into DEPOFISID below.
            int fisId = SatisServis.SatisKaydet(sepet, net, brut, islemtipi, nakit, karti, acik,
                0m, 0m, cariid, 1);
            if (fisId <= 0) { throw new Exception("Satış fişi kaydedilemedi."); }

            // DURUM=2 marks the booking closed and frees the slot for SahaMusaitMi; KIRATUTAR and
            // BUFETUTAR are what the income reports sum.
            SpHelper.SorguCalistir(
                "UPDATE SAHA_REZERVASYON SET DEPOFISID=@D, DURUM=2, KIRATUTAR=@KT, BUFETUTAR=@BT,\n" +
                "                     EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                "              WHERE REZERVASYONID=@ID AND FIRMAID=@F",
                ("@D", fisId), ("@KT", kiraTutari), ("@BT", bufe), ("@U", UserId), ("@ID", rez.Id), ("@F", FirmaId));
            LogServis.Ekle("SAHA_REZERVASYON", rez.Id, $"Hesap Kapatıldı \\ Fiş {fisId} \\ Net {net:N2}");
            return fisId;
        }

        /// <summary>Kapanmış hesabı geri açar: satış fişi iptal edilir, rezervasyon tekrar oynanıyor durumuna döner.</summary>
        public static void HesapGeriAc(Rezervasyon rez)
        {
            // Only DURUM 2 can be reopened, because only closed bookings have a receipt to cancel.
            if (rez.Durum != RezervasyonDurum.Kapandi) { throw new Exception("Yalnız kapanmış rezervasyon geri açılabilir."); }

            // Closed bookings do not block the slot, so it may have been booked again since;
            // reopening to DURUM 1 would otherwise leave two blocking bookings overlapping.
            if (!SahaMusaitMi(rez.SahaId, rez.Baslangic, rez.Bitis, rez.Id))
                throw new Exception("Bu saha ve saatte artık başka bir rezervasyon var — geri açılamaz.\n"
                                  + "Önce çakışan rezervasyonu taşıyın ya da iptal edin.");

            // A missing receipt id becomes 0, which skips the cancellation step.
            int fisId = rez.DepoFisId ?? 0;
            // When FisIptal reports failure, the receipt row is read directly. Only a receipt that
            // still exists with SIL 0 stops the reopen. A missing or already deleted receipt lets
            // the reopen go on.
            if (fisId > 0 && !SatisServis.FisIptal(fisId))
            {
                // İptal başarısızsa fiş hâlâ silinmemiş mi diye bakılır
                object? guncelSil = SpHelper.Skaler(
                    "SELECT ISNULL(SIL,0) FROM TUKETIMFIS WITH (NOLOCK) WHERE DEPOFISID=@D AND FIRMAID=@F",
                    ("@D", fisId), ("@F", FirmaId));
                if (guncelSil != null && Convert.ToInt32(guncelSil) == 0)
                    throw new Exception($"Satış fişi #{fisId} iptal edilemedi (başka şubede kesilmiş olabilir).\n"
                                      + "Fiş Yönetimi'nden iptal edip tekrar deneyin.");
            }

            // The WHERE DURUM=2 condition makes this update act as a guard: if someone else
            // changed the status in the meantime, no row changes.
            int etk = SpHelper.SorguCalistir(
                "UPDATE SAHA_REZERVASYON SET DURUM=1, DEPOFISID=NULL, KIRATUTAR=NULL, BUFETUTAR=NULL,\n" +
                "                     EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                "              WHERE REZERVASYONID=@ID AND FIRMAID=@F AND DURUM=2",
                ("@U", UserId), ("@ID", rez.Id), ("@F", FirmaId));
            if (etk == 0) { throw new Exception("Rezervasyon bu arada değişmiş — ajandayı yenileyip tekrar deneyin."); }
            // The log uses rez.DepoFisId before the in-memory copy is cleared below.
            LogServis.Yaz("SAHA_REZERVASYON", "GERIAC", $"Hesap Geri Açıldı \\ İptal edilen fiş {rez.DepoFisId}", rez.Id);

            // The caller's object is brought in line with the database, so the screen can go on
            // without reloading.
            rez.Durum = RezervasyonDurum.Oynaniyor;
            rez.DepoFisId = null;
            rez.KiraTutar = null;
            rez.BufeTutar = null;
        }

        /// <summary>Saha kira ürünü — sahanın KIRASTOKID'i varsa o, yoksa oluşturulmuş/varolan genel.</summary>
        private static (int? StokId, decimal Kdv) SahaKiraStokIdCoz(int sahaId)
        {
            // A NULL KIRASTOKID arrives as DBNull and a missing pitch as null; both fall back to
            // the shared SAHA_KIRA stock.
            object? stokVar = SpHelper.Skaler(
                "SELECT KIRASTOKID FROM SAHA WITH (NOLOCK) WHERE SAHAID=@ID AND FIRMAID=@F",
                ("@ID", sahaId), ("@F", FirmaId));
            int? stokId = stokVar != null && stokVar != DBNull.Value ? Convert.ToInt32(stokVar) : GenelKiraStokIdBul();
            // Without a stock id there is no VAT to read, so the caller gets null and 0.
            if (stokId == null) { return (null, 0m); }

            // VAT comes from the chosen stock card's SATISKDV, with NULL read as 0.
            object? kdvVar = SpHelper.Skaler(
                "SELECT ISNULL(SATISKDV,0) FROM STOK WITH (NOLOCK) WHERE STOKID=@ID AND FIRMAID=@F",
                ("@ID", stokId.Value), ("@F", FirmaId));
            // No matching stock row for this firm also gives VAT 0.
            return (stokId, kdvVar == null ? 0m : Convert.ToDecimal(kdvVar));
        }
    }
}
