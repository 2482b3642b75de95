/*
 * Reads and writes car rental records for the signed-in user's company, and turns a finished
 * rental into a sales receipt. The read methods share one column-and-join list and the Oku row
 * mapper, and the list queries hide soft-deleted rows. KiralamaKaydet validates the rental and
 * checks the car's availability through RentCarAracServis. It then recomputes the day count and
 * amounts, inserts or updates the rental row, and rewrites its service lines. KiralamaKapat
 * recomputes the days from the actual return time, builds a basket on one shared rental stock item
 * (created on first use), saves the sale, writes the return data and receipt id back, and books
 * the rent as car income.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using System.Data;

namespace ElmeMex.Masaustu.RentCar;

/// <summary>Rent a Car kiralama (rezervasyon + teslim/iade) servisi.</summary>
public static class RentCarKiralamaServis
{
    /// <summary>
    /// These three values are read from the session user on every access, so they always follow
    /// whoever is currently logged in.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// The alias must include its trailing dot: SilKosul("k.") gives "ISNULL(k.SIL,0)=0", and the
    /// default empty alias gives an unqualified SIL column.
    /// </summary>
    private static string SilKosul(string alias = "") => "ISNULL(" + alias + "SIL,0)=0";

    /// <summary>
    /// Holds the column list plus FROM and joins but no SELECT keyword or WHERE, so callers prepend
    /// SELECT and append their own WHERE. Every join is LEFT and also matched on FIRMAID, so a
    /// rental whose car, customer, hotel, region or driver row is missing still comes back with
    /// empty names. The ISNULL defaults spare Oku from DBNull on text and optional ids.
    /// </summary>
    private const string SecimKolonlari = """
          k.KIRALAMAID, k.ARACID, ISNULL(a.PLAKA,'') PLAKA, ISNULL(a.MARKA,'') MARKA, ISNULL(a.MODEL,'') MODEL,
          k.MUSTERIID, ISNULL(m.ADSOYAD,'') ADSOYAD, ISNULL(m.TELEFON,'') TELEFON,
          k.BASTARIHI, k.BITTARIHI, k.GERCEKBITTARIHI,
          ISNULL(k.OTELID,0) OTELID, ISNULL(o.OTELADI,'') OTELADI, ISNULL(k.ODANO,'') ODANO,
          ISNULL(k.TESLIMYERI,'') TESLIMYERI, ISNULL(k.IADEYERI,'') IADEYERI,
          ISNULL(k.BOLGEID,0) BOLGEID, ISNULL(g.BOLGE,'') BOLGEADI, ISNULL(k.SOFORID,0) SOFORID, ISNULL(s.ADISOYADI,'') SOFORADI,
          k.GUNLUKUCRET, k.GUNSAYISI, k.KIRATUTARI, k.HIZMETTUTARI, ISNULL(k.DVZ,'TL') DVZ, k.KAPORA, k.ODENEN,
          ISNULL(k.CARIID,0) CARIID, k.KMBASLANGIC, k.KMBITIS, ISNULL(k.YAKITBASLANGIC,'') YAKITBASLANGIC,
          ISNULL(k.YAKITBITIS,'') YAKITBITIS, ISNULL(k.HASARNOTU,'') HASARNOTU, k.CEZATUTARI, k.DURUM, k.DEPOFISID,
          ISNULL(k.ACIKLAMA,'') ACIKLAMA
          FROM RENTCAR_KIRALAMA k WITH (NOLOCK)
          LEFT JOIN RENTCAR_ARAC a WITH (NOLOCK) ON a.ARACID=k.ARACID AND a.FIRMAID=k.FIRMAID
          LEFT JOIN RENTCAR_MUSTERI m WITH (NOLOCK) ON m.MUSTERIID=k.MUSTERIID AND m.FIRMAID=k.FIRMAID
          LEFT JOIN T_OTELLER o WITH (NOLOCK) ON o.OTELLERID=k.OTELID AND o.FIRMAID=k.FIRMAID
          LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=k.BOLGEID AND g.FIRMAID=k.FIRMAID
          LEFT JOIN T_SOFOR s WITH (NOLOCK) ON s.SOFORID=k.SOFORID AND s.FIRMAID=k.FIRMAID
        """;

    /// <summary>
    /// Maps one row built from SecimKolonlari. AracAdi joins brand and model and trims the result,
    /// so an empty model leaves just the brand. The start and end dates are cast directly and must
    /// not be NULL. Km and receipt id are checked for DBNull before conversion, and Durum is cast
    /// from the stored integer as is.
    /// </summary>
    private static RentCarKiralama Oku(DataRow r)
    {
        return new RentCarKiralama
        {
            Id = DrUzanti.Tam(r, "KIRALAMAID"),
            AracId = DrUzanti.Tam(r, "ARACID"),
            AracPlaka = DrUzanti.Str(r, "PLAKA"),
            AracAdi = (DrUzanti.Str(r, "MARKA") + " " + DrUzanti.Str(r, "MODEL")).Trim(),
            MusteriId = DrUzanti.Tam(r, "MUSTERIID"),
            MusteriAdi = DrUzanti.Str(r, "ADSOYAD"),
            MusteriTel = DrUzanti.Str(r, "TELEFON"),
            BasTarihi = (DateTime)r["BASTARIHI"],
            BitTarihi = (DateTime)r["BITTARIHI"],
            GercekBitTarihi = r["GERCEKBITTARIHI"] is DateTime g ? g : null,
            OtelId = DrUzanti.Tam(r, "OTELID"),
            OtelAdi = DrUzanti.Str(r, "OTELADI"),
            OdaNo = DrUzanti.Str(r, "ODANO"),
            TeslimYeri = DrUzanti.Str(r, "TESLIMYERI"),
            IadeYeri = DrUzanti.Str(r, "IADEYERI"),
            BolgeId = DrUzanti.Tam(r, "BOLGEID"),
            BolgeAdi = DrUzanti.Str(r, "BOLGEADI"),
            SoforId = DrUzanti.Tam(r, "SOFORID"),
            SoforAdi = DrUzanti.Str(r, "SOFORADI"),
            GunlukUcret = DrUzanti.Ondalik(r, "GUNLUKUCRET"),
            GunSayisi = DrUzanti.Ondalik(r, "GUNSAYISI"),
            KiraTutari = DrUzanti.Ondalik(r, "KIRATUTARI"),
            HizmetTutari = DrUzanti.Ondalik(r, "HIZMETTUTARI"),
            Dvz = DrUzanti.Str(r, "DVZ"),
            Kapora = DrUzanti.Ondalik(r, "KAPORA"),
            Odenen = DrUzanti.Ondalik(r, "ODENEN"),
            CariId = DrUzanti.Tam(r, "CARIID"),
            KmBaslangic = r["KMBASLANGIC"] == DBNull.Value ? null : DrUzanti.Tam(r, "KMBASLANGIC"),
            KmBitis = r["KMBITIS"] == DBNull.Value ? null : DrUzanti.Tam(r, "KMBITIS"),
            YakitBaslangic = DrUzanti.Str(r, "YAKITBASLANGIC"),
            YakitBitis = DrUzanti.Str(r, "YAKITBITIS"),
            HasarNotu = DrUzanti.Str(r, "HASARNOTU"),
            CezaTutari = DrUzanti.Ondalik(r, "CEZATUTARI"),
            Durum = (RentCarKiralamaDurum)DrUzanti.Tam(r, "DURUM"),
            DepoFisId = r["DEPOFISID"] == DBNull.Value ? null : DrUzanti.Tam(r, "DEPOFISID"),
            Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
        };
    }

    /// <summary>Verilen tarih aralığıyla KESİŞEN, iptal edilmemiş kiralamalar.</summary>
    public static List<RentCarKiralama> Kiralamalar(DateTime tarihBas, DateTime tarihBit)
    {
        var liste = new List<RentCarKiralama>();
        // A rental is returned when it starts before midnight after tarihBit and ends at or after
        // midnight of tarihBas, so both bounds count as whole days. For a range of day 1 to day 3,
        // @BAS is day 1 00:00 and @BIT is day 4 00:00. A rental from day 3 22:00 to day 5 is
        // included, and so is one ending exactly at day 1 00:00.
        var t = SpHelper.SorguTablo($"""
            SELECT {SecimKolonlari}
               WHERE k.FIRMAID=@F AND {SilKosul("k.")}
                 AND k.BASTARIHI < @BIT AND k.BITTARIHI >= @BAS
               ORDER BY k.BASTARIHI
            """, ("@F", FirmaId), ("@BAS", tarihBas.Date), ("@BIT", tarihBit.Date.AddDays(1)));
        foreach (DataRow r in t.Rows)
            liste.Add(Oku(r));
        return liste;
    }

    /// <summary>Firmanın tüm kiralamaları (iptaller hariç) — filo genel raporu için.</summary>
    public static List<RentCarKiralama> TumKiralamalar()
    {
        var liste = new List<RentCarKiralama>();
        // Has no date filter and sorts newest start first, unlike Kiralamalar.
        var t = SpHelper.SorguTablo($"""
            SELECT {SecimKolonlari} WHERE k.FIRMAID=@F AND {SilKosul("k.")} ORDER BY k.BASTARIHI DESC
            """, ("@F", FirmaId));
        foreach (DataRow r in t.Rows)
            liste.Add(Oku(r));
        return liste;
    }

    public static List<RentCarKiralamaHizmet> Hizmetler(int kiralamaId)
    {
        var liste = new List<RentCarKiralamaHizmet>();
        // Rows are selected by rental id alone, and a NULL amount reads as 0.
        var t = SpHelper.SorguTablo("""
            SELECT HIZMETID, KIRALAMAID, ISNULL(ACIKLAMA,'') ACIKLAMA, ISNULL(TUTAR,0) TUTAR
              FROM RENTCAR_KIRALAMA_HIZMET WITH (NOLOCK)
              WHERE KIRALAMAID=@ID AND ISNULL(SIL,0)=0
            """, ("@ID", kiralamaId));
        foreach (DataRow r in t.Rows)
            liste.Add(new RentCarKiralamaHizmet
            {
                Id = DrUzanti.Tam(r, "HIZMETID"),
                KiralamaId = DrUzanti.Tam(r, "KIRALAMAID"),
                Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"),
            });
        return liste;
    }

    /// <summary>Yeni kiralama ya da rezervasyon kaydet. Hizmetlerin eski hepsi silinip yeniden yazılır.</summary>
    public static int KiralamaKaydet(RentCarKiralama k, IReadOnlyList<RentCarKiralamaHizmet> hizmetler)
    {
        // The three checks throw before anything is written, so a rejected save leaves the
        // database untouched.
        if (k.AracId <= 0) throw new Exception("Araç seçiniz.");
        if (k.MusteriId <= 0) throw new Exception("Müşteri seçiniz.");
        if (k.BitTarihi <= k.BasTarihi) throw new Exception("Dönüş tarihi teslim tarihinden sonra olmalı.");

        // Çakışma kontrolü
        if (!RentCarAracServis.AracMusaitMi(k.AracId, k.BasTarihi, k.BitTarihi, k.Id))
            throw new Exception($"“{k.AracPlaka}” bu tarih aralığında müsait değil (çakışan bir kiralama/blokaj var).");

        // Gün sayısı + kira tutarı (1 günün altı da 1 gün sayılır, saatlik geri kalanı tam gün yukarı yuvarlanır)
        k.GunSayisi = Math.Max(1, Math.Ceiling((decimal)(k.BitTarihi - k.BasTarihi).TotalHours / 24));
        // The day count is computed on the line above. For example, 51 hours gives 51/24 = 2.125,
        // which rounds up to 3 days, and 5 hours gives 0.21, which becomes 1. The rent amount is
        // only recomputed for Rezerve or Aktif; any other status keeps the KiraTutari already on
        // k.
        if (k.Durum is RentCarKiralamaDurum.Rezerve or RentCarKiralamaDurum.Aktif)
            k.KiraTutari = k.GunSayisi * k.GunlukUcret;
        // Ek hizmetlerin toplamı kiralamayla birlikte saklanır: teslim alma ekranı tahsilatı bundan hesaplar.
        k.HizmetTutari = hizmetler.Sum(h => h.Tutar);

        int id;
        // An Id of zero or less means a new rental. The INSERT and SCOPE_IDENTITY run in one
        // batch, so the new id comes back from the same call. Optional ids of zero or less are
        // stored as NULL.
        if (k.Id <= 0)
        {
            id = Convert.ToInt32(SpHelper.Skaler("""
                INSERT INTO RENTCAR_KIRALAMA (FIRMAID, SUBEID, ARACID, MUSTERIID, BASTARIHI, BITTARIHI, OTELID, ODANO,
                        TESLIMYERI, IADEYERI, BOLGEID, SOFORID, GUNLUKUCRET, GUNSAYISI, KIRATUTARI, HIZMETTUTARI, DVZ, KAPORA, ODENEN,
                        CARIID, KMBASLANGIC, YAKITBASLANGIC, DURUM, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @ARAC, @MUSTERI, @BAS, @BIT, @OTEL, @ODANO, @TESLIM, @IADE, @BOLGE, @SOFOR, @GUNLUK,
                        @GUNSAYI, @KIRATUTARI, @HIZMET, @DVZ, @KAPORA, @ODENEN, @CARI, @KMBAS, @YAKITBAS, @DURUM, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)
                """,
                ("@F", FirmaId), ("@SUBE", SubeId), ("@ARAC", k.AracId), ("@MUSTERI", k.MusteriId),
                ("@BAS", k.BasTarihi), ("@BIT", k.BitTarihi), ("@OTEL", k.OtelId > 0 ? k.OtelId : DBNull.Value),
                ("@ODANO", k.OdaNo.Trim()), ("@TESLIM", k.TeslimYeri.Trim()), ("@IADE", k.IadeYeri.Trim()),
                ("@BOLGE", k.BolgeId > 0 ? k.BolgeId : DBNull.Value), ("@SOFOR", k.SoforId > 0 ? k.SoforId : DBNull.Value),
                ("@GUNLUK", k.GunlukUcret), ("@GUNSAYI", k.GunSayisi), ("@KIRATUTARI", k.KiraTutari), ("@HIZMET", k.HizmetTutari),
                ("@DVZ", k.Dvz), ("@KAPORA", k.Kapora), ("@ODENEN", k.Odenen), ("@CARI", k.CariId > 0 ? k.CariId : DBNull.Value),
                ("@KMBAS", (object?)k.KmBaslangic ?? DBNull.Value), ("@YAKITBAS", k.YakitBaslangic.Trim()),
                ("@DURUM", (int)k.Durum), ("@ACK", k.Aciklama.Trim()), ("@U", UserId)));
            // Runs only on the insert path; updates are logged through the Izle/DuzeltLogla pair
            // instead.
            LogServis.Ekle("RENTCAR_KIRALAMA", id, $"Kiralama Eklendi \\ {k.AracPlaka} \\ {k.MusteriAdi}");
        }
        else
        {
            // Izle is taken before the UPDATE and DuzeltLogla is called after it, so keep this
            // order around the update.
            var log = LogServis.Izle("RENTCAR_KIRALAMA", "KIRALAMAID", k.Id);
            // The UPDATE sets neither SUBEID nor any return fields (KMBITIS, GERCEKBITTARIHI,
            // DEPOFISID); those are written only by KiralamaKapat.
            SpHelper.SorguCalistir("""
                UPDATE RENTCAR_KIRALAMA SET ARACID=@ARAC, MUSTERIID=@MUSTERI, BASTARIHI=@BAS, BITTARIHI=@BIT,
                         OTELID=@OTEL, ODANO=@ODANO, TESLIMYERI=@TESLIM, IADEYERI=@IADE, BOLGEID=@BOLGE, SOFORID=@SOFOR,
                         GUNLUKUCRET=@GUNLUK, GUNSAYISI=@GUNSAYI, KIRATUTARI=@KIRATUTARI, HIZMETTUTARI=@HIZMET, DVZ=@DVZ, KAPORA=@KAPORA,
                         ODENEN=@ODENEN, CARIID=@CARI, KMBASLANGIC=@KMBAS, YAKITBASLANGIC=@YAKITBAS, DURUM=@DURUM,
                         ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE KIRALAMAID=@ID AND FIRMAID=@F
                """,
                ("@ARAC", k.AracId), ("@MUSTERI", k.MusteriId), ("@BAS", k.BasTarihi), ("@BIT", k.BitTarihi),
                ("@OTEL", k.OtelId > 0 ? k.OtelId : DBNull.Value), ("@ODANO", k.OdaNo.Trim()),
                ("@TESLIM", k.TeslimYeri.Trim()), ("@IADE", k.IadeYeri.Trim()),
                ("@BOLGE", k.BolgeId > 0 ? k.BolgeId : DBNull.Value), ("@SOFOR", k.SoforId > 0 ? k.SoforId : DBNull.Value),
                ("@GUNLUK", k.GunlukUcret), ("@GUNSAYI", k.GunSayisi), ("@KIRATUTARI", k.KiraTutari),
                ("@DVZ", k.Dvz), ("@KAPORA", k.Kapora), ("@ODENEN", k.Odenen), ("@CARI", k.CariId > 0 ? k.CariId : DBNull.Value),
                ("@KMBAS", (object?)k.KmBaslangic ?? DBNull.Value), ("@YAKITBAS", k.YakitBaslangic.Trim()),
                ("@DURUM", (int)k.Durum), ("@ACK", k.Aciklama.Trim()), ("@U", UserId), ("@ID", k.Id), ("@F", FirmaId), ("@HIZMET", k.HizmetTutari));
            // Keeps the caller's id for the service rewrite and the return value.
            id = k.Id;
            log.DuzeltLogla();
        }

        // Hizmetler: eski hepsi silinip yeni liste yazılır.
        SpHelper.SorguCalistir("DELETE FROM RENTCAR_KIRALAMA_HIZMET WHERE KIRALAMAID=@ID", ("@ID", id));
        // The services are written after the rental row exists, so a new rental's id is available
        // here. An empty list leaves the rental with no services once the DELETE above has run.
        foreach (var h in hizmetler)
        {
            SpHelper.SorguCalistir("""
                INSERT INTO RENTCAR_KIRALAMA_HIZMET (KIRALAMAID, ACIKLAMA, TUTAR, SIL) VALUES (@ID, @ACK, @TUTAR, 0)
                """,
                ("@ID", id), ("@ACK", h.Aciklama.Trim()), ("@TUTAR", h.Tutar));
        }
        return id;
    }

    /// <summary>
    /// Sets DURUM to 3 and SIL to -1. The list queries only return rows with SIL 0, so a cancelled
    /// rental drops out of Kiralamalar and TumKiralamalar. Its service rows are left in place, and
    /// aciklama only goes into the log text.
    /// </summary>
    public static void KiralamaIptal(int id, string aciklama)
    {
        SpHelper.SorguCalistir("""
            UPDATE RENTCAR_KIRALAMA SET DURUM=3, SIL=-1, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE KIRALAMAID=@ID AND FIRMAID=@F
            """, ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("RENTCAR_KIRALAMA", id, $"Kiralama İptal Edildi \\ {aciklama}");
    }

    /// <summary>
    /// Changes only the status and edit stamp; no day count or amount is recomputed.
    /// </summary>
    public static void KiralamaDurumGuncelle(int id, RentCarKiralamaDurum durum)
    {
        SpHelper.SorguCalistir("""
            UPDATE RENTCAR_KIRALAMA SET DURUM=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE KIRALAMAID=@ID AND FIRMAID=@F
            """, ("@D", (int)durum), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
    }

    /// <summary>Rent a Car kiralama geliri için kullanılan STOK kaydını bulur; yoksa bir kez açar.</summary>
    private static int GenelKiraStokIdBul()
    {
        // All rental revenue is sold through the one stock card with code ARAC_KIRA; if several
        // exist, the first one the query returns is used.
        var v = SpHelper.Skaler("SELECT TOP 1 STOKID FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND KODU='ARAC_KIRA' AND ISNULL(SIL,0)=0",
            ("@F", FirmaId));
        if (v != null)
            return Convert.ToInt32(v);

        // The "Rent a Car" group is matched by name, ignoring case, among active groups and
        // created if absent. Its id fills both group fields of the new stock card, which gets 20
        // percent purchase and sales VAT.
        var grp = TanimServis.Gruplar(KayitDurum.Aktif).FirstOrDefault(g => string.Equals(g.Adi, "Rent a Car", StringComparison.OrdinalIgnoreCase));
        var grupId = grp?.Id ?? TanimServis.GrupKaydet(0, "", "Rent a Car", "");
        return StokKartServis.Ekle(new YeniStok
        {
            GrupId = grupId,
            StokGrupId = grupId,
            Kodu = "ARAC_KIRA",
            Adi = "Araç Kirası",
            Barkod = StokKartServis.YeniBarkod(),
            Birim = "GÜN",
            AlisKdv = 20m,
            SatisKdv = 20m,
            Dsatis = false,
        });
    }

    /// <summary>Kiralamayı kapatıp satış fişi keser; depo fiş id'sini kiralama kaydına yazar.</summary>
    public static int KiralamaKapat(RentCarKiralama k,
                                     DateTime gercekBitTarihi, int? kmBitis, string yakitBitis, string hasarNotu,
                                     decimal cezaTutari, int islemTipi, decimal nakit, decimal karti, decimal acik)
    {
        // The guard checks the status on the passed object, not a fresh read of the row.
        if (k.Durum is RentCarKiralamaDurum.Tamamlandi or RentCarKiralamaDurum.Iptal)
            throw new Exception("Bu kiralama zaten kapanmış ya da iptal edilmiş.");

        // Days are recounted from the actual return time, so lateness is billed by rounding up.
        // For example, pickup at 10:00 and return two days later at 11:00 is 49 hours, which
        // becomes 3 days. The rent is gun times the daily rate, whatever KiraTutari was stored,
        // and the services are reloaded from the database.
        var gun = (int)Math.Max(1, Math.Ceiling((gercekBitTarihi - k.BasTarihi).TotalHours / 24));
        var kiraTutari = gun * k.GunlukUcret;
        var hizmetler = Hizmetler(k.Id);
        var hizmetTutari = hizmetler.Sum(h => h.Tutar);

        var stokId = GenelKiraStokIdBul();
        // The VAT rate comes from the rental stock card, and a missing value becomes 0.
        var kdvOrani = Convert.ToDecimal(SpHelper.Skaler("SELECT ISNULL(SATISKDV,0) FROM STOK WITH (NOLOCK) WHERE STOKID=@ID", ("@ID", stokId)) ?? 0m);

        // The basket has one line for the days, one line per service, and a penalty line only when
        // cezaTutari is above zero. All lines share the same stock id and VAT rate.
        var sep = new List<SepetSatir>
        {
            new() { StokId = stokId, Adi = $"{k.AracPlaka} Kiralama ({gun} gün)", Miktar = gun, BirimFiyat = k.GunlukUcret, SFiyat1 = k.GunlukUcret, Kdv = kdvOrani },
        };
        foreach (var h in hizmetler)
            sep.Add(new SepetSatir { StokId = stokId, Adi = h.Aciklama, Miktar = 1, BirimFiyat = h.Tutar, SFiyat1 = h.Tutar, Kdv = kdvOrani });
        if (cezaTutari > 0)
            sep.Add(new SepetSatir { StokId = stokId, Adi = "Hasar/Gecikme Cezası", Miktar = 1, BirimFiyat = cezaTutari, SFiyat1 = cezaTutari, Kdv = kdvOrani });

        var brut = sep.Sum(x => x.Brut);
        var netToplam = brut; // Satırların brüt toplamı net toplamdır.
        // The same total is passed as both net and gross, together with the caller's payment split
        // and the rental's account id.
        var fisId = SatisServis.SatisKaydet(sep, netToplam, brut, islemTipi, nakit, karti, acik,
            0, 0, k.CariId, 1, 0);
        // This throws before the rental row is touched, so a failed sale leaves the rental open.
        if (fisId <= 0) throw new Exception("Satış fişi kaydedilemedi.");

        // ODENEN is increased by cash plus card only, and the on-account part (acik) is not added.
        // For example, 500 already paid plus 300 cash and 200 card gives 1000. The status is set
        // to 2 and the receipt id is stored in DEPOFISID.
        SpHelper.SorguCalistir("""
            UPDATE RENTCAR_KIRALAMA SET GERCEKBITTARIHI=@GBIT, KMBITIS=@KMBIT, YAKITBITIS=@YAKITBIT,
                     HASARNOTU=@HASAR, CEZATUTARI=@CEZA, GUNSAYISI=@GUNSAYI, KIRATUTARI=@KIRATUTARI,
                     HIZMETTUTARI=@HIZMETTUTAR, ODENEN=ODENEN+@ODENENEK, DEPOFISID=@DEPOFIS, DURUM=2,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE KIRALAMAID=@ID AND FIRMAID=@F
            """,
            ("@GBIT", gercekBitTarihi), ("@KMBIT", (object?)kmBitis ?? DBNull.Value), ("@YAKITBIT", yakitBitis.Trim()),
            ("@HASAR", hasarNotu.Trim()), ("@CEZA", cezaTutari), ("@GUNSAYI", gun), ("@KIRATUTARI", kiraTutari),
            ("@HIZMETTUTAR", hizmetTutari), ("@ODENENEK", nakit + karti), ("@DEPOFIS", fisId),
            ("@U", UserId), ("@ID", k.Id), ("@F", FirmaId));

        // After logging, the car's income entry receives only kiraTutari; services and penalty are
        // not included in it.
        LogServis.Ekle("RENTCAR_KIRALAMA", k.Id, $"Teslim Alındı \\ Fiş {fisId} \\ Net {netToplam:N2}");

        // Gelir/Gider bölümüne otomatik kayıt.
        RentCarAracIslemServis.OtomatikGelirEkle(k.AracId, gercekBitTarihi, kiraTutari, $"Kiralama #{k.Id} kira geliri", k.Id);
        // This is the same receipt id that was written to DEPOFISID.
        return fisId;
    }
}
