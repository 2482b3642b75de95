/*
 * Turns closed restaurant tickets into warehouse slips and then into recipe consumption.
 * AktarimYap walks each day in the range and each department that has all three depots set. For
 * each one it deletes that day's earlier transfer slips, then writes one DEPOFIS header with
 * grouped DEPOFISISL lines per ticket-type bucket and POSTURU class. UretimYap then takes
 * unproduced slips in the range that hold a 'Mamul' line, expands their lines through RECETE,
 * writes TUKETIM slips and marks each source slip URETILDI=1. UretimSil undoes production for a
 * range, while Listele and MaliyetRaporu read the results back.
 */
using System.Data;
using System.Text;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Restoranlar POS adisyon kapatınca tüketimi otomatik düşmez; bu servis ADISYON satırlarından
/// departman depolarına aktarım fişi, reçetelerden de TUKETIM fişi kurar (raporlar <c>DEPOFIS</c>/<c>DEPOFISISL</c> yapısını okur).
/// </summary>
public static class RestoranUretimServis
{
    /// <summary>
    /// DepoFisSil finds earlier transfer slips by this text, so it must equal the ACIKLAMA literal
    /// written by the INSERT in AktarimBucketOlustur and the one listed in Listele's filter.
    /// </summary>
    private const string AktarimAciklama = "POS AKTARIM";
    /// <summary>
    /// MaliyetRaporu filters consumption slips by this text, so it must match the 'Oto.Üretim'
    /// literal that UretimFisiYaz writes into ACIKLAMA.
    /// </summary>
    private const string UretimAciklama = "Oto.Üretim";

    /// <summary>
    /// Each pair is a WHERE fragment on the ticket type and the ISLEM value stamped on the slip it
    /// produces. The two fragments split tickets into SATIS and ODENMEZ slips.
    /// </summary>
    private static readonly (string kosul, string islem)[] TurBucketlari =
    {
        ("AD.TUR<>'ODENMEZ'", "SATIS"),
        ("AD.TUR='ODENMEZ'", "ODENMEZ")
    };

    /// <summary>
    /// Read from the session on every access; every query in this class is scoped to this firm and
    /// branch, so a signed-in user must exist before any call.
    /// </summary>
    private static int FirmaId => Auth.Oturum.Kullanici.FirmaId;
    private static int SubeId => Auth.Oturum.Kullanici.SubeId;

    /// <summary>Aktarım için gerekli POSTURU eşleme Y/I/D depoları tanımsız olan departmanlar.</summary>
    public static List<string> DepartmanDepoEksikUyarilari()
        => RestoranTanimServis.Departmanlar(KayitDurum.Aktif)
            .Where(d => d.DepoYId <= 0 || d.DepoIId <= 0 || d.DepoDId <= 0)
            .Select(d => d.Adi).ToList();

    /// <summary>
    /// Kapanmış adisyonları gün, departman, adisyon türü (SATIS/ODENMEZ) ve stoğun POSTURU'na göre
    /// departmanın Y/I/D depolarına ayrı <c>DEPOFIS</c> fişleri olarak aktarır. Kaynağa (ADISYON/
    /// ADSSATIR) hiç dokunmaz; aynı gün ve departmanın önceki aktarım fişleri silinip yeniden kurulur.
    /// </summary>
    public static UretimAktarimSonucu AktarimYap(DateTime baslangic, DateTime bitis)
    {
        // Departments are split into two lists. Those missing any of the Y/I/D depots are only
        // reported back by name. The rest are processed.
        var departmanlar = RestoranTanimServis.Departmanlar(KayitDurum.Aktif);
        var atlanan = departmanlar.Where(d => d.DepoYId <= 0 || d.DepoIId <= 0 || d.DepoDId <= 0)
            .Select(d => d.Adi).ToList();
        var hedefli = departmanlar.Where(d => d.DepoYId > 0 && d.DepoIId > 0 && d.DepoDId > 0).ToList();
        int olusan = 0;

        // The day range is inclusive: 1st to 3rd gives three passes. If bitis is before baslangic,
        // no day runs and only the skipped list is returned.
        for (var gun = baslangic.Date; gun <= bitis.Date; gun = gun.AddDays(1))
        {
            foreach (var d in hedefli)
            {
                // Old slips are deleted before rebuilding, so re-running a day replaces its slips
                // instead of duplicating them. The delete runs even if no bucket then yields rows,
                // so a day with no remaining tickets ends with no transfer slip.
                DepoFisSil(d.Id, gun, new[] { "SATIS", "ODENMEZ" }, AktarimAciklama);
                // Two ticket types times three POSTURU classes give at most six slips per
                // department per day.
                foreach (var (turKosul, turAnahtari) in TurBucketlari)
                {
                    (string POSTURU, int depoId, string depoAdi)[] posturleri =
                    {
                        ("ISNULL(S.POSTURU,'1')='1'", d.DepoYId, d.DepoYAdi),
                        ("S.POSTURU='2'", d.DepoIId, d.DepoIAdi),
                        ("ISNULL(S.POSTURU,'1')>='3'", d.DepoDId, d.DepoDAdi)
                    };
                    foreach (var (posKosul, depoId, _) in posturleri)
                    {
                        // Only buckets that actually wrote a slip are counted.
                        if (AktarimBucketOlustur(d.Id, gun, turKosul, turAnahtari, posKosul, depoId)) olusan++;
                    }
                }
            }
        }
        return new UretimAktarimSonucu(olusan, atlanan);
    }

    /// <summary>
    /// Bir tür + POSTURU bucket'ı için aktarım fişini ve satırlarını üretir. Hiç satır bulunmazsa
    /// ya da depo tanımsızsa fiş açılmaz ve false döner.
    /// </summary>
    private static bool AktarimBucketOlustur(int departmanId, DateTime gun,
        string turKosul, string islem, string posKosul, int depoId)
    {
        // Returns false without touching the database when the target depot is unset.
        if (depoId <= 0) return false;

        // The count and the insert share this filter, so both see the same rows. It excludes
        // deleted tickets and lines and compares only the date part of TARIH with the day.
        string kosul = @"AD.FIRMAID=@F AND AD.SUBEID=@SB AND ISNULL(AD.SIL,0)=0 AND ISNULL(ADS.SIL,0)=0
               AND AD.DEPID=@DEP AND CAST(AD.TARIH AS DATE)=@GUN AND " + turKosul + " AND " + posKosul;

        // Counting first keeps a header with no lines from being written for an empty bucket.
        int sayi = Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM ADISYON AD WITH (NOLOCK)
               INNER JOIN ADSSATIR ADS WITH (NOLOCK) ON AD.FISCOUNTER=ADS.FISCOUNTER
               INNER JOIN STOK S WITH (NOLOCK) ON ADS.STOKID=S.STOKID AND S.FIRMAID=@F
               WHERE " + kosul,
            ("@F", FirmaId), ("@SB", SubeId), ("@DEP", departmanId), ("@GUN", gun.Date)));
        if (sayi <= 0) return false;

        var sb = new StringBuilder();
        // @SDEPART is passed as text, matching DepoFisSil, which finds these slips by SDEPART
        // using the department id as a string.
        var prm = new List<(string ad, object deger)>
        {
            ("@F", FirmaId), ("@SB", SubeId), ("@DEP", departmanId), ("@GUN", gun.Date),
            ("@DEPOID", depoId), ("@ISLEM", islem), ("@SDEPART", departmanId.ToString())
        };
        // The header, its lines and its totals go to the server as one batch inside a transaction.
        sb.AppendLine("BEGIN TRAN;");
        // The new header is found again through its fresh GUID to get the generated DEPOFISID.
        // CDEPOID is the department depot chosen for this POSTURU class.
        sb.AppendLine(@"DECLARE @GUID uniqueidentifier = NEWID(), @FISID INT;
              INSERT INTO DEPOFIS (DEPOFISUUID,TARIH,GERCEKTARIH,YETKILI,ISLEM,ACIKLAMA,CDEPOID,
                                    FIRMAID,SUBEID,CSUBEID,SDEPART,SIL)
              VALUES (@GUID,@GUN,@GUN,'SYSTEM',@ISLEM,'POS AKTARIM',@DEPOID,@F,@SB,@SB,@SDEPART,0);
              SET @FISID=(SELECT DEPOFISID FROM DEPOFIS WHERE DEPOFISUUID=@GUID);");
        // Lines are grouped by stock and unit price, so one product sold at two prices or
        // discounts gives two lines. BIRIMFIYAT is already net: the discounts write it (ADISYON.INDORAN only marks them).
        sb.AppendLine($@"INSERT INTO DEPOFISISL (DEPOFISID,STOKID,MIKTAR,FBIRIM,FMIKTAR,BFIYAT,FBFIYAT,YETKILI,ACIKLAMA)
               SELECT @FISID, ADS.STOKID, SUM(ADS.ADET), MAX(S.BIRIM), SUM(ADS.ADET),
                      ADS.BIRIMFIYAT, ADS.BIRIMFIYAT,
                      'SYSTEM','Pos Aktarım'
               FROM ADISYON AD WITH (NOLOCK)
               INNER JOIN ADSSATIR ADS WITH (NOLOCK) ON AD.FISCOUNTER=ADS.FISCOUNTER
               INNER JOIN STOK S WITH (NOLOCK) ON ADS.STOKID=S.STOKID AND S.FIRMAID=@F
               WHERE {kosul}
               GROUP BY ADS.STOKID, ADS.BIRIMFIYAT;");
        // Totals are recomputed from the inserted lines. For example, 3 at 10 plus 2 at 12 gives
        // TADET 5 and TTUTAR 54.
        sb.AppendLine(@"UPDATE DEPOFIS SET TADET=(SELECT SUM(MIKTAR) FROM DEPOFISISL WHERE DEPOFISID=@FISID),
                     TTUTAR=(SELECT SUM(MIKTAR*BFIYAT) FROM DEPOFISISL WHERE DEPOFISID=@FISID)
              WHERE DEPOFISID=@FISID;");
        sb.AppendLine("COMMIT;");
        SpHelper.SorguCalistir(sb.ToString(), prm.ToArray());
        return true;
    }

    /// <summary>
    /// Deletes a department's slips for one day whose ISLEM is in the given list and whose ACIKLAMA
    /// matches. Lines go first, then headers, so no line is left pointing at a removed header.
    /// </summary>
    private static void DepoFisSil(int departmanId, DateTime gun, string[] islemler, string aciklama)
    {
        // Builds one placeholder per ISLEM value, e.g. {"SATIS","ODENMEZ"} becomes "@I0,@I1", and
        // the loop below binds each value.
        string islemKosulu = string.Join(",", islemler.Select((_, i) => $"@I{i}"));
        var prm = new List<(string ad, object deger)>
        {
            ("@F", FirmaId), ("@SB", SubeId), ("@DEP", departmanId.ToString()),
            ("@GUN", gun.Date), ("@ACK", aciklama)
        };
        for (int i = 0; i < islemler.Length; i++) prm.Add(($"@I{i}", islemler[i]));

        SpHelper.SorguCalistir(
            $@"DELETE FROM DEPOFISISL WHERE DEPOFISID IN (
                 SELECT DEPOFISID FROM DEPOFIS WHERE FIRMAID=@F AND CSUBEID=@SB AND SDEPART=@DEP
                   AND ACIKLAMA=@ACK AND ISLEM IN ({islemKosulu}) AND CAST(TARIH AS DATE)=@GUN);
               DELETE FROM DEPOFIS WHERE FIRMAID=@F AND CSUBEID=@SB AND SDEPART=@DEP
                 AND ACIKLAMA=@ACK AND ISLEM IN ({islemKosulu}) AND CAST(TARIH AS DATE)=@GUN;",
            prm.ToArray());
    }

    /// <summary>
    /// Üretilmemiş (URETILDI=0) mamul içeren fişler için reçeteden TUKETIM fişleri yazar
    /// ve fişleri üretildi olarak işaretler.
    /// </summary>
    public static UretimSonucu UretimYap(DateTime baslangic, DateTime bitis)
    {
        // Picks slips in the range that have at least one 'Mamul' stock line and are not yet
        // produced. URUNFISID=0 keeps production slips themselves out. DISTINCT collapses the
        // one-row-per-line result of the join to one row per slip.
        var dt = SpHelper.SorguTablo(
            @"SELECT DISTINCT D.DEPOFISID, D.TARIH, ISNULL(D.CDEPOID,0) CDEPOID
              FROM DEPOFIS D WITH (NOLOCK)
              INNER JOIN DEPOFISISL DI WITH (NOLOCK) ON D.DEPOFISID=DI.DEPOFISID
              INNER JOIN STOK S WITH (NOLOCK) ON DI.STOKID=S.STOKID AND S.FIRMAID=@F
              WHERE D.FIRMAID=@F AND D.CSUBEID=@SB AND ISNULL(D.SIL,0)=0
                AND CAST(D.TARIH AS DATE) BETWEEN @BAS AND @BIT
                AND ISNULL(D.URUNFISID,0)=0 AND ISNULL(D.URETILDI,0)=0 AND S.TURU='Mamul'",
            ("@F", FirmaId), ("@SB", SubeId), ("@BAS", baslangic.Date), ("@BIT", bitis.Date));

        int fisSayisi = 0, satirSayisi = 0, reçetesiz = 0;
        foreach (DataRow r in dt.Rows)
        {
            // CDEPOID defaults to 0 in the query and is used as the fallback consuming depot when
            // a recipe row has no SARFDEPOID.
            int orijinalId = r.Tam("DEPOFISID");
            var tarih = Convert.ToDateTime(r["TARIH"]);
            int kDepoId = r.Tam("CDEPOID");

            var malzemeler = MalzemeleriTopla(orijinalId, kDepoId);
            // Consumption is written only when the recipe expansion gave at least one positive
            // quantity.
            if (malzemeler.Count > 0)
            {
                UretimFisiYaz(orijinalId, tarih, malzemeler);
                fisSayisi++; satirSayisi += malzemeler.Count;
            }
            else
            {
                reçetesiz++; // yine de üretildi işaretlenir; bir daha taranmaz
            }
            // The flag is set in its own statement after the consumption slips, so this slip is
            // skipped by later runs until UretimSil clears it.
            SpHelper.SorguCalistir("UPDATE DEPOFIS SET URETILDI=1 WHERE DEPOFISID=@ID", ("@ID", orijinalId));
        }
        return new UretimSonucu(fisSayisi, satirSayisi, reçetesiz);
    }

    /// <summary>
    /// Expands every line of the slip through RECETE. It sums line quantity times ORAN per material
    /// and consuming depot. For example, 4 portions with ORAN 0.15 and 2 more on another line give
    /// 0.9. Rows whose sum is zero or negative are dropped.
    /// </summary>
    private static List<MalzemeSatir> MalzemeleriTopla(int fisId, int varsayilanCDepoId)
    {
        // Reçetesiz ürünler RECETE'de olmadığı için bu join'le kendiliğinden düşer.
        var dt = SpHelper.SorguTablo(
            @"SELECT ISNULL(RECETE.SARFDEPOID,@CDEPO) HEDEFDEPO, RECETE.STOKID MALZEMESTOKID,
                     SUM(DI.MIKTAR*ISNULL(RECETE.ORAN,0)) MIKTAR,
                     MAX(ISNULL(RECETE.BMALIYET,0)) BMALIYET, MAX(ISNULL(RECETE.BIRIM,'')) BIRIM
              FROM DEPOFISISL DI WITH (NOLOCK)
              INNER JOIN RECETE WITH (NOLOCK) ON RECETE.URUNID = DI.STOKID
              WHERE DI.DEPOFISID=@FIS
              GROUP BY ISNULL(RECETE.SARFDEPOID,@CDEPO), RECETE.STOKID",
            ("@FIS", fisId), ("@CDEPO", varsayilanCDepoId));

        var liste = new List<MalzemeSatir>();
        foreach (DataRow r in dt.Rows)
        {
            decimal m = r.Ondalik("MIKTAR");
            if (m <= 0m) continue;
            liste.Add(new MalzemeSatir
            {
                DepoId = r.Tam("HEDEFDEPO"),
                StokId = r.Tam("MALZEMESTOKID"),
                Miktar = m,
                BirimMaliyet = r.Ondalik("BMALIYET"),
                Birim = r.Str("BIRIM"),
            });
        }
        return liste;
    }

    /// <summary>
    /// One material to consume in one depot, with its summed quantity, recipe unit cost and unit.
    /// </summary>
    private sealed class MalzemeSatir
    {
        public int StokId;
        public int DepoId;
        public decimal Miktar;
        public decimal BirimMaliyet;
        public string Birim = "";
    }

    /// <summary>Depo başına bir TUKETIM fişi (reçetenin sarf deposu farklı olabilir).</summary>
    private static void UretimFisiYaz(int orijinalFisId, DateTime tarih, List<MalzemeSatir> malzemeler)
    {
        // A separate TUKETIM slip is written for each consuming depot, each in its own
        // transaction.
        foreach (var grup in malzemeler.GroupBy(m => m.DepoId))
        {
            var sb = new StringBuilder();
            // URUNFISID holds the negated source slip id. UretimYap excludes nonzero URUNFISID,
            // and UretimSil matches it through ABS, so either sign marks a production slip.
            var prm = new List<(string ad, object deger)>
            {
                ("@F", FirmaId), ("@SB", SubeId), ("@GUN", tarih.Date),
                ("@DEPOID", grup.Key), ("@URUNFISID", -orijinalFisId)
            };
            sb.AppendLine("BEGIN TRAN;");
            sb.AppendLine(@"DECLARE @GUID uniqueidentifier = NEWID(), @FISID INT;
                  INSERT INTO DEPOFIS (DEPOFISUUID,TARIH,GERCEKTARIH,YETKILI,ISLEM,ACIKLAMA,CDEPOID,
                                        FIRMAID,SUBEID,CSUBEID,URUNFISID,SIL)
                  VALUES (@GUID,@GUN,@GUN,'SYSTEM','TUKETIM','Oto.Üretim',@DEPOID,@F,@SB,@SB,@URUNFISID,0);
                  SET @FISID=(SELECT DEPOFISID FROM DEPOFIS WHERE DEPOFISUUID=@GUID);");
            // Parameter names get a per-line index (@STOK0, @STOK1, …) because every material line
            // is inserted in the same batch.
            int i = 0;
            foreach (var m in grup)
            {
                sb.AppendLine($@"INSERT INTO DEPOFISISL (DEPOFISID,STOKID,MIKTAR,FBIRIM,FMIKTAR,BFIYAT,FBFIYAT,YETKILI,ACIKLAMA)
                       VALUES (@FISID,@STOK{i},@MIKTAR{i},@BIRIM{i},@MIKTAR{i},@MALIYET{i},@MALIYET{i},'SYSTEM','Oto.Üretim');");
                prm.Add(($"@STOK{i}", m.StokId));
                prm.Add(($"@MIKTAR{i}", m.Miktar));
                prm.Add(($"@BIRIM{i}", m.Birim));
                prm.Add(($"@MALIYET{i}", m.BirimMaliyet));
                i++;
            }
            // Header totals are recomputed from the consumption lines using the recipe unit cost
            // as BFIYAT.
            sb.AppendLine(@"UPDATE DEPOFIS SET TADET=(SELECT SUM(MIKTAR) FROM DEPOFISISL WHERE DEPOFISID=@FISID),
                         TTUTAR=(SELECT SUM(MIKTAR*BFIYAT) FROM DEPOFISISL WHERE DEPOFISID=@FISID)
                  WHERE DEPOFISID=@FISID;");
            sb.AppendLine("COMMIT;");
            SpHelper.SorguCalistir(sb.ToString(), prm.ToArray());
        }
    }

    /// <summary>Üretim fişlerini (URUNFISID dolu) siler ve aralıktaki fişleri "üretilmedi" yapar.</summary>
    public static void UretimSil(DateTime baslangic, DateTime bitis)
    {
        // Deletes the lines and then the headers of production slips in the range. It then clears
        // URETILDI on every slip of this firm and branch in the range, so the next UretimYap run
        // processes them again.
        var p = new (string, object)[] { ("@F", FirmaId), ("@SB", SubeId), ("@BAS", baslangic.Date), ("@BIT", bitis.Date) };
        SpHelper.SorguCalistir(
            @"DELETE FROM DEPOFISISL WHERE DEPOFISID IN (
                SELECT DEPOFISID FROM DEPOFIS WHERE FIRMAID=@F AND CSUBEID=@SB AND ABS(ISNULL(URUNFISID,0))>0
                  AND CAST(TARIH AS DATE) BETWEEN @BAS AND @BIT);
              DELETE FROM DEPOFIS WHERE FIRMAID=@F AND CSUBEID=@SB AND ABS(ISNULL(URUNFISID,0))>0
                AND CAST(TARIH AS DATE) BETWEEN @BAS AND @BIT;
              UPDATE DEPOFIS SET URETILDI=0 WHERE FIRMAID=@F AND CSUBEID=@SB
                AND CAST(TARIH AS DATE) BETWEEN @BAS AND @BIT;",
            p);
    }

    /// <summary>
    /// Returns at most the 500 newest transfer and production slips in the range, newest first,
    /// with the names of their source and target depots.
    /// </summary>
    public static List<UretimFisSatiri> Listele(DateTime baslangic, DateTime bitis)
    {
        var l = new List<UretimFisSatiri>();
        var dt = SpHelper.SorguTablo(
            @"SELECT TOP 500 D.DEPOFISID, D.TARIH, ISNULL(D.ISLEM,'') ISLEM, ISNULL(D.ACIKLAMA,'') ACIKLAMA,
                     ISNULL(D.CDEPOID,0) CDEPOID, ISNULL(DC.DEPOADI,'') CDEPOADI,
                     ISNULL(D.GDEPOID,0) GDEPOID, ISNULL(DG.DEPOADI,'') GDEPOADI,
                     ISNULL(D.TADET,0) TADET, ISNULL(D.TTUTAR,0) TTUTAR, ISNULL(D.URETILDI,0) URETILDI
              FROM DEPOFIS D WITH (NOLOCK)
              LEFT JOIN DEPO DC WITH (NOLOCK) ON DC.DEPOID=D.CDEPOID AND DC.FIRMAID=D.FIRMAID
              LEFT JOIN DEPO DG WITH (NOLOCK) ON DG.DEPOID=D.GDEPOID AND DG.FIRMAID=D.FIRMAID
              WHERE D.FIRMAID=@F AND D.CSUBEID=@SB AND ISNULL(D.SIL,0)=0
                AND CAST(D.TARIH AS DATE) BETWEEN @BAS AND @BIT
                AND D.ACIKLAMA IN ('POS AKTARIM','Oto.Üretim')
              ORDER BY D.TARIH DESC, D.DEPOFISID DESC",
            ("@F", FirmaId), ("@SB", SubeId), ("@BAS", baslangic.Date), ("@BIT", bitis.Date));

        foreach (DataRow r in dt.Rows)
        {
            l.Add(new UretimFisSatiri
            {
                DepoFisId = r.Tam("DEPOFISID"),
                Tarih = Convert.ToDateTime(r["TARIH"]),
                Islem = r.Str("ISLEM"),
                Aciklama = r.Str("ACIKLAMA"),
                CDepoId = r.Tam("CDEPOID"),
                CDepoAdi = r.Str("CDEPOADI"),
                GDepoId = r.Tam("GDEPOID"),
                GDepoAdi = r.Str("GDEPOADI"),
                TAdet = r.Ondalik("TADET"),
                TTutar = r.Ondalik("TTUTAR"),
                Uretildi = r.Bool("URETILDI"),
            });
        }
        return l;
    }

    /// <summary>Maliyet raporu malzeme kırılımı — "Oto.Üretim" TÜKETİM fiş satırlarından.</summary>
    public static List<UretimMaliyetSatiri> MaliyetRaporu(DateTime baslangic, DateTime bitis)
    {
        var l = new List<UretimMaliyetSatiri>();
        var dt = SpHelper.SorguTablo(
            @"SELECT D.TARIH, ISNULL(S.ADI,'(silinmiş stok)') MALZEMEADI, ISNULL(DP.DEPOADI,'') DEPOADI,
                     ISNULL(DI.FBIRIM,'') BIRIM, DI.MIKTAR, DI.BFIYAT
              FROM DEPOFIS D WITH (NOLOCK)
              INNER JOIN DEPOFISISL DI WITH (NOLOCK) ON DI.DEPOFISID=D.DEPOFISID
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=DI.STOKID AND S.FIRMAID=D.FIRMAID
              LEFT JOIN DEPO DP WITH (NOLOCK) ON DP.DEPOID=D.CDEPOID AND DP.FIRMAID=D.FIRMAID
              WHERE D.FIRMAID=@F AND D.CSUBEID=@SB AND ISNULL(D.SIL,0)=0 AND D.ISLEM='TUKETIM'
                AND D.ACIKLAMA=@ACK AND CAST(D.TARIH AS DATE) BETWEEN @BAS AND @BIT
              ORDER BY D.TARIH DESC, MALZEMEADI",
            ("@F", FirmaId), ("@SB", SubeId), ("@ACK", UretimAciklama), ("@BAS", baslangic.Date), ("@BIT", bitis.Date));

        foreach (DataRow r in dt.Rows)
        {
            l.Add(new UretimMaliyetSatiri(Convert.ToDateTime(r["TARIH"]), r.Str("MALZEMEADI"),
                r.Str("DEPOADI"), r.Str("BIRIM"), r.Ondalik("MIKTAR"), r.Ondalik("BFIYAT")));
        }
        return l;
    }
}
