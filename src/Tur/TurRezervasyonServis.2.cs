/*
 * Reads, prices, saves and soft-deletes tour reservations in T_TURREZ, and keeps each
 * reservation's accounting voucher in step with the row. Listing joins lookup tables for display
 * names and maps each row through Satirdan. The lookup helpers supply hotel data, pickup times,
 * guide, town order, prices and exchange rates. RezervasyonKaydet validates the input, compares
 * the voucher-relevant fields against the stored row, deletes a stale voucher, writes the row and
 * then rebuilds the voucher with MuhasebeFisiUret. RezervasyonSil removes the voucher first and
 * then marks the row deleted; most queries filter on the session's FirmaId.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Tur rezervasyon modülünün veri katmanı. T_TURREZ üzerindeki tüm SQL buradadır.
/// </summary>
public static class TurRezervasyonServis
{
    /// <summary>
    /// Read from Oturum.Kullanici on each access rather than cached, so the ids always follow the
    /// current session. FirmaId scopes most queries here, SubeId is stamped on inserted
    /// reservations and vouchers, and UserId goes into the audit columns.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Builds the SIL filter for a KayitDurum: Aktif matches 0 (NULL counts as 0), Pasif matches
    /// -1, and any other value matches everything else, including the -2 that RezervasyonSil
    /// writes. The alias prefixes the column, so SilKosul(KayitDurum.Aktif, "r.") gives
    /// ISNULL(r.SIL,0)=0.
    /// </summary>
    private static string SilKosul(KayitDurum d, string alias = "") =>
        d == KayitDurum.Aktif ? $"ISNULL({alias}SIL,0)=0" :
        d == KayitDurum.Pasif ? $"ISNULL({alias}SIL,0)=-1" :
        $"ISNULL({alias}SIL,0) NOT IN (0,-1)";

    // ── Listeleme ──
    public static List<TurRezervasyon> Rezervasyonlar(DateTime tarihBas, DateTime tarihBit, KayitDurum durum)
    {
        var sonuc = new List<TurRezervasyon>();
        // The joins are LEFT, so a reservation still lists when a referenced agency, hotel, driver
        // or vehicle is missing, and each join also matches FIRMAID. The end bound is midnight of
        // the day after tarihBit, compared with a strict <, so the whole last day is included;
        // passing the same day for both bounds gives exactly one full day.
        foreach (DataRow r in SpHelper.SorguTablo(
            $@"SELECT r.*, a.UNVANI ACENTAUNVANI, o.OTELADI, p.PROGRAMADI, g.BOLGE BOLGEADI, b.BELDEADI,
                      ts.ADISOYADI TSOFORADI, gs.ADISOYADI GSOFORADI, ar.PLAKA ARACPLAKA
               FROM T_TURREZ r WITH (NOLOCK)
               LEFT JOIN T_ACENTALAR a WITH (NOLOCK) ON a.ACENTALARID=r.ACENTAID AND a.FIRMAID=r.FIRMAID
               LEFT JOIN T_OTELLER o WITH (NOLOCK) ON o.OTELLERID=r.OTELID AND o.FIRMAID=r.FIRMAID
               LEFT JOIN T_PROGRAMLAR p WITH (NOLOCK) ON p.PROGRAMID=r.PROGRAMID AND p.FIRMAID=r.FIRMAID
               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=r.BOLGEID AND g.FIRMAID=r.FIRMAID
               LEFT JOIN T_BELDE b WITH (NOLOCK) ON b.BELDEID=r.BELDEID AND b.FIRMAID=r.FIRMAID
               LEFT JOIN T_SOFOR ts WITH (NOLOCK) ON ts.SOFORID=r.TSOFORID AND ts.FIRMAID=r.FIRMAID
               LEFT JOIN T_SOFOR gs WITH (NOLOCK) ON gs.SOFORID=r.GSOFORID AND gs.FIRMAID=r.FIRMAID
               LEFT JOIN T_ARAC ar WITH (NOLOCK) ON ar.ARACID=r.ARACPLAKAID AND ar.FIRMAID=r.FIRMAID
               WHERE r.FIRMAID=@F AND {SilKosul(durum, "r.")}
                 AND r.TARIH>=@BAS AND r.TARIH<@BIT
               ORDER BY r.TARIH, r.SAAT",
            ("@F", FirmaId), ("@BAS", tarihBas.Date), ("@BIT", tarihBit.Date.AddDays(1))).Rows)
        {
            // Satirdan reads the joined name columns (ACENTAUNVANI, OTELADI, TSOFORADI and so on)
            // by the aliases given in this SELECT, so renaming an alias here means changing the
            // mapping too.
            sonuc.Add(Satirdan(r));
        }
        return sonuc;
    }

    /// <summary>
    /// Maps one T_TURREZ row onto a TurRezervasyon. Missing dates fall back to today, while a
    /// missing time or REZUUID stays null. Rates default to 1, currency codes to TL and the status
    /// to YENİ. OTELKM is read as decimal and cast to double.
    /// </summary>
    private static TurRezervasyon Satirdan(DataRow r) => new()
    {
        Id = DrUzanti.Tam(r, "REZERVASYONID"),
        SatisTarihi = r["SATISTARIHI"] is DateTime x1 ? x1 : DateTime.Today,
        Tarih = r["TARIH"] is DateTime x2 ? x2 : DateTime.Today,
        Saat = r["SAAT"] is TimeSpan x3 ? x3 : null,
        Eno = DrUzanti.Str(r, "ENO"),
        ZamanTipi = DrUzanti.Str(r, "ZAMANTIPI"),
        AcentaId = DrUzanti.Tam(r, "ACENTAID"),
        AcentaUnvani = DrUzanti.Str(r, "ACENTAUNVANI"),
        OtelId = DrUzanti.Tam(r, "OTELID"),
        OtelAdi = DrUzanti.Str(r, "OTELADI"),
        ProgramId = DrUzanti.Tam(r, "PROGRAMID"),
        ProgramAdi = DrUzanti.Str(r, "PROGRAMADI"),
        BolgeId = DrUzanti.Tam(r, "BOLGEID"),
        BolgeAdi = DrUzanti.Str(r, "BOLGEADI"),
        BeldeId = DrUzanti.Tam(r, "BELDEID"),
        BeldeAdi = DrUzanti.Str(r, "BELDEADI"),
        OdaNo = DrUzanti.Str(r, "ODANO"),
        MisafirAdi = DrUzanti.Str(r, "MISAFIRADI"),
        MisafirNotu = DrUzanti.Str(r, "MISAFIRNOTU"),
        GenelNot = DrUzanti.Str(r, "GENELNOT"),
        OdemeNotu = DrUzanti.Str(r, "ODEMENOTU"),
        Telefon = DrUzanti.Str(r, "TELEFON"),
        Rehber = DrUzanti.Str(r, "REHBER"),
        Kisi = DrUzanti.Ondalik(r, "KISI"),
        FreeKisi = DrUzanti.Ondalik(r, "FREEKISI"),
        Cck = DrUzanti.Ondalik(r, "CCK"),
        FreeCck = DrUzanti.Ondalik(r, "FREECCK"),
        EkFiyat = DrUzanti.Ondalik(r, "EKFIYAT"),
        ToplamKisi = DrUzanti.Ondalik(r, "TOPLAMKISI"),
        ToplamUcret = DrUzanti.Ondalik(r, "TOPLAMUCRET"),
        DovizKuru = DrUzanti.Ondalik(r, "DOVIZKURU", 1m),
        DovizKodu = DrUzanti.Str(r, "DOVIZKODU", "TL"),
        TlTutar = DrUzanti.Ondalik(r, "TLTUTAR"),
        Kapora = DrUzanti.Ondalik(r, "KAPORA"),
        NakitAlinan = DrUzanti.Ondalik(r, "NAKITALINAN"),
        KkAlinan = DrUzanti.Ondalik(r, "KKALINAN"),
        AcikHesap = DrUzanti.Ondalik(r, "ACIKHESAP"),
        TahsilatKur = DrUzanti.Ondalik(r, "TAHSILATKUR", 1m),
        TahsilatDoviz = DrUzanti.Str(r, "TAHSILATDOVIZ", "TL"),
        TSoforId = DrUzanti.Tam(r, "TSOFORID"),
        TSoforAdi = DrUzanti.Str(r, "TSOFORADI"),
        GSoforId = DrUzanti.Tam(r, "GSOFORID"),
        GSoforAdi = DrUzanti.Str(r, "GSOFORADI"),
        TekneId = DrUzanti.Tam(r, "TEKNEID"),
        BeldeSira = DrUzanti.Tam(r, "BELDESIRA"),
        OtelSira = DrUzanti.Tam(r, "OTELSIRA"),
        MuhFisId = DrUzanti.Tam(r, "MUHFISID"),
        RezUuid = r["REZUUID"] is Guid x4 ? x4 : null,
        FatId = DrUzanti.Tam(r, "FATID"),
        FtKesildi = DrUzanti.Bool(r, "FTKESILDI"),
        OtelKm = (double)DrUzanti.Ondalik(r, "OTELKM"),
        RezDurumu = DrUzanti.Str(r, "REZDURUMU", "YENİ"),
        SatisTutari = DrUzanti.Ondalik(r, "SATISTUTARI"),
        Tahsilat = DrUzanti.Ondalik(r, "TAHSILAT"),
        AracPlakaId = DrUzanti.Tam(r, "ARACPLAKAID"),
        AracPlaka = DrUzanti.Str(r, "ARACPLAKA"),
        ProgramOtelSiraId = DrUzanti.Tam(r, "PROGRAMOTELSIRAID"),
        Uyruk = DrUzanti.Str(r, "UYRUK"),
    };

    // ── Otel/Acenta/Program/Belde yardımcıları (formdan çağrılır) ──
    public static TurOtelBilgi OtelBilgisi(int otelId)
    {
        // Ids of zero or below return null without a query; callers must handle null both here and
        // when no hotel row exists for this firm.
        if (otelId <= 0) return null;
        // ISNULL turns a missing region, town, order or distance into 0, but the three time
        // columns stay nullable and become null TimeSpan values below.
        DataTable t = SpHelper.SorguTablo(
            @"SELECT ISNULL(BOLGEID,0) BOLGEID, ISNULL(BELDEID,0) BELDEID, ISNULL(SIRANO,0) SIRANO,
                     ISNULL(UZAKLIKKM,0) UZAKLIKKM, STDSAAT, OGLENSAAT, AKSAMSAAT
              FROM T_OTELLER WITH (NOLOCK) WHERE OTELLERID=@ID AND FIRMAID=@F",
            ("@ID", otelId), ("@F", FirmaId));
        if (t.Rows.Count == 0) return null;
        DataRow r = t.Rows[0];
        return new TurOtelBilgi(DrUzanti.Tam(r, "BOLGEID"), DrUzanti.Tam(r, "BELDEID"),
            DrUzanti.Tam(r, "SIRANO"), (double)DrUzanti.Ondalik(r, "UZAKLIKKM"),
            r["STDSAAT"] is TimeSpan s ? s : null, r["OGLENSAAT"] is TimeSpan o ? o : null,
            r["AKSAMSAAT"] is TimeSpan a ? a : null);
    }

    /// <summary>
    /// Returns the pickup time for a program, hotel and time slot, together with the T_PROGRAMOTEL
    /// row id; the id is 0 when the time did not come from that table.
    /// </summary>
    public static (TimeSpan? Saat, int ProgramOtelSiraId) ProgramOtelSaati(int programId, int otelId,
        string zamanTipi, TurOtelBilgi otelBilgi)
    {
        // The program-specific table is tried only when both ids are positive.
        if (programId > 0 && otelId > 0)
        {
            DataTable t = SpHelper.SorguTablo(
                @"SELECT TOP 1 PROGRAMOTELSIRAID, SABAHSAAT, OGLENSAAT, AKSAMSAAT
                  FROM T_PROGRAMOTEL WITH (NOLOCK)
                  WHERE PROGRAMID=@P AND OTELID=@O AND FIRMAID=@F AND ISNULL(SIL,0)=0",
                ("@P", programId), ("@O", otelId), ("@F", FirmaId));
            if (t.Rows.Count > 0)
            {
                DataRow r = t.Rows[0];
                // ÖĞLEN and AKŞAM pick the noon and evening columns, and any other value,
                // including null or empty, falls to the morning column. If the program-hotel row
                // exists but the chosen column is null, null is returned and the hotel's own times
                // are not consulted.
                TimeSpan? saat = zamanTipi switch
                {
                    "ÖĞLEN" => r["OGLENSAAT"] is TimeSpan a ? a : null,
                    "AKŞAM" => r["AKSAMSAAT"] is TimeSpan b ? b : null,
                    _ => r["SABAHSAAT"] is TimeSpan c ? c : (TimeSpan?)null,
                };
                return (saat, DrUzanti.Tam(r, "PROGRAMOTELSIRAID"));
            }
        }

        // Fallback when no program-hotel row matched: the same slot choice is applied to the hotel
        // data the caller passed in, with 0 as the row id. With no hotel data either, the time is
        // null and the id 0.
        if (otelBilgi != null)
        {
            TimeSpan? saat = zamanTipi switch
            {
                "ÖĞLEN" => otelBilgi.OglenSaat,
                "AKŞAM" => otelBilgi.AksamSaat,
                _ => otelBilgi.SabahSaat,
            };
            return (saat, 0);
        }
        return (null, 0);
    }

    /// <summary>Acentaya tanımlı rehber; yoksa boş metin.</summary>
    public static string AcenteRehberi(int acentaId)
    {
        if (acentaId <= 0) return "";
        object r = SpHelper.Skaler("SELECT ISNULL(REHBER,'') FROM T_ACENTALAR WITH (NOLOCK) WHERE ACENTALARID=@ID AND FIRMAID=@F",
            ("@ID", acentaId), ("@F", FirmaId));
        // The Skaler result is used only when it is a string, so a missing agency row yields an
        // empty string rather than null.
        return r as string ?? "";
    }

    public static int BeldeSirasi(int beldeId)
    {
        if (beldeId <= 0) return 0;
        object r = SpHelper.Skaler("SELECT ISNULL(BELDESIRANO,0) FROM T_BELDE WITH (NOLOCK) WHERE BELDEID=@ID AND FIRMAID=@F",
            ("@ID", beldeId), ("@F", FirmaId));
        // A missing town row gives null or DBNull and therefore 0; any other value is converted to
        // int.
        return r is null or DBNull ? 0 : Convert.ToInt32(r);
    }

    /// <summary>Acenta fiyat hesabı. Önce T_ACENTAFIYAT'taki, tarih aralığına uyan fiyat satırına bakılır;
    /// bulunamazsa (ya da program fiyatı istenmişse) programın kendi acenta fiyatı kullanılır.</summary>
    public static TurFiyatSonucu FiyatHesapla(int acentaId, int programId, DateTime tarih,
        decimal kisi, decimal cck, decimal ekKisi, bool prFiyatiKullan)
    {
        // The agency price table is consulted only when prFiyatiKullan is false and both ids are
        // positive. Its date range is inclusive at both ends, and the time part of tarih is
        // dropped before comparing.
        if (!prFiyatiKullan && acentaId > 0 && programId > 0)
        {
            // 1) Acenta × program için fiyat tarihi aralığındaki fiyat satırı.
            DataTable t = SpHelper.SorguTablo(
                @"SELECT TOP 1 KISIFIYAT, DBLFIYAT, CCKFIYAT, EKFIYAT, DOVIZ
                  FROM T_ACENTAFIYAT WITH (NOLOCK)
                  WHERE ACENTALARID=@A AND PROGRAMID=@P AND @TARIH>=BASLANGIC AND @TARIH<=BITIS",
                ("@A", acentaId), ("@P", programId), ("@TARIH", tarih.Date));
            if (t.Rows.Count > 0)
            {
                DataRow r = t.Rows[0];
                decimal ham = DrUzanti.Ondalik(r, "KISIFIYAT");
                decimal dbl = DrUzanti.Ondalik(r, "DBLFIYAT");
                decimal cckFiyat = DrUzanti.Ondalik(r, "CCKFIYAT");
                decimal ekFiyat = DrUzanti.Ondalik(r, "EKFIYAT");
                // With two or more adults and a positive double price, the adult part is half the
                // double price per person; otherwise the single price applies. Example: kisi 3,
                // DBLFIYAT 100, cck 1 at CCKFIYAT 20 and ekKisi 1 at EKFIYAT 10 gives 100/2*3 + 20
                // + 10 = 180. With kisi 1 and KISIFIYAT 70 it gives 70 + 20 + 10 = 100.
                decimal toplam = kisi >= 2 && dbl > 0 ? dbl / 2 * kisi + cckFiyat * cck + ekFiyat * ekKisi : ham * kisi + cckFiyat * cck + ekFiyat * ekKisi;
                // The final true marks that the price came from the agency price table rather than
                // from the program.
                return new TurFiyatSonucu(ham, cckFiyat, toplam, DrUzanti.Str(r, "DOVIZ", "TL"), true);
            }
        }

        // 2) Yoksa programın kendi fiyatı kullanılır.
        DataTable p = SpHelper.SorguTablo(
            @"SELECT ISNULL(ACENTAFIYATI,0) ACENTAFIYATI, ISNULL(ACENTACCKFIYATI,0) ACENTACCKFIYATI, ISNULL(DVZ,'TL') DVZ
              FROM T_PROGRAMLAR WITH (NOLOCK) WHERE PROGRAMID=@P AND FIRMAID=@F",
            ("@P", programId), ("@F", FirmaId));
        // Reached when the agency table was skipped or had no matching row. If there is no program
        // row either, everything is zero in TL with the flag false.
        if (p.Rows.Count == 0) return new TurFiyatSonucu(0, 0, 0, "TL", false);
        DataRow pr = p.Rows[0];
        decimal acFiyat = DrUzanti.Ondalik(pr, "ACENTAFIYATI");
        decimal acCck = DrUzanti.Ondalik(pr, "ACENTACCKFIYATI");
        // This fallback ignores ekKisi and the double price: kisi 3 at ACENTAFIYATI 50 plus cck 1
        // at 20 gives 150 + 20 = 170.
        decimal acToplam = acFiyat * kisi + acCck * cck;
        return new TurFiyatSonucu(acFiyat, acCck, acToplam, DrUzanti.Str(pr, "DVZ", "TL"), false);
    }

    public static decimal KurBul(DateTime tarih, string dovizKodu)
    {
        // An empty or whitespace code, or TL in any letter case and with surrounding spaces such
        // as " tl ", returns 1 without a query.
        if (string.IsNullOrWhiteSpace(dovizKodu) || dovizKodu.Trim().Equals("TL", StringComparison.OrdinalIgnoreCase)) return 1m;
        // Takes the buying rate from the latest non-deleted row dated on or before the given day,
        // so a day without its own rate uses the most recent earlier one.
        object r = SpHelper.Skaler(
            @"SELECT TOP 1 DOVIZALIS FROM DOVIZISL WITH (NOLOCK)
              WHERE FIRMAID=@F AND KODU=@KODU AND ISNULL(SIL,0)=0 AND TARIH<=@TARIH
              ORDER BY TARIH DESC",
            ("@F", FirmaId), ("@KODU", dovizKodu.Trim()), ("@TARIH", tarih.Date));
        // When no rate exists on or before that day, the result is 1, the same as for TL.
        return r is null or DBNull ? 1m : Convert.ToDecimal(r);
    }

    /// <summary>Bağlı muhasebe fişini etkileyen rezervasyon alanları. Bunlardan biri değişince fiş silinip
    /// yeniden üretilir.</summary>
    private readonly record struct FisEtkenler(DateTime Tarih, DateTime SatisTarihi, int AcentaId, int ProgramId,
        string OdaNo, string Eno, decimal ToplamKisi, decimal ToplamUcret, decimal DovizKuru, string DovizKodu,
        decimal NakitAlinan, decimal KkAlinan, decimal TahsilatKur, string TahsilatDoviz);

    /// <summary>
    /// Normalises the in-memory reservation the way stored values are read in RezervasyonKaydet:
    /// dates lose their time, room and document numbers are trimmed, amounts are rounded to 2
    /// places and rates to 4. This keeps tiny differences from forcing a new voucher. Math.Round
    /// uses banker's rounding by default, so 1.005 and 1.004 both become 1.00.
    /// </summary>
    private static FisEtkenler Etkenler(TurRezervasyon r) => new(
        r.Tarih.Date, r.SatisTarihi.Date, r.AcentaId, r.ProgramId, r.OdaNo.Trim(), r.Eno.Trim(),
        Math.Round(r.ToplamKisi, 2), Math.Round(r.ToplamUcret, 2), Math.Round(r.DovizKuru, 4), r.DovizKodu,
        Math.Round(r.NakitAlinan, 2), Math.Round(r.KkAlinan, 2), Math.Round(r.TahsilatKur, 4), r.TahsilatDoviz);

    // ── Kaydet / Güncelle ──
    public static int RezervasyonKaydet(TurRezervasyon r)
    {
        // Validation runs before any database access. A guest name or a room number is enough, but
        // agency, program and hotel must all be positive ids.
        if (r.MisafirAdi.Trim().Length == 0 && r.OdaNo.Trim().Length == 0)
            throw new Exception("Misafir adı ya da oda no giriniz.");
        if (r.AcentaId <= 0) throw new Exception("Acenta seçiniz.");
        if (r.ProgramId <= 0) throw new Exception("Program seçiniz.");
        if (r.OtelId <= 0) throw new Exception("Otel seçiniz.");

        // A new reservation always gets a voucher; for an existing one, the decision is made below
        // from the stored row.
        bool fisUret = r.Id <= 0;
        int fisId = 0;
        if (r.Id > 0)
        {
            // Stored values are read with ISNULL defaults matching those Satirdan applies, so a
            // NULL rate compares as 1 and a NULL currency as TL.
            DataTable ex = SpHelper.SorguTablo(
                @"SELECT ISNULL(FATID,0) FATID, ISNULL(MUHFISID,0) MUHFISID, TARIH, SATISTARIHI,
                         ISNULL(ACENTAID,0) ACENTAID, ISNULL(PROGRAMID,0) PROGRAMID, ISNULL(ODANO,'') ODANO,
                         ISNULL(ENO,'') ENO, ISNULL(TOPLAMKISI,0) TOPLAMKISI, ISNULL(TOPLAMUCRET,0) TOPLAMUCRET,
                         ISNULL(DOVIZKURU,1) DOVIZKURU, ISNULL(DOVIZKODU,'TL') DOVIZKODU,
                         ISNULL(NAKITALINAN,0) NAKITALINAN, ISNULL(KKALINAN,0) KKALINAN,
                         ISNULL(TAHSILATKUR,1) TAHSILATKUR, ISNULL(TAHSILATDOVIZ,'TL') TAHSILATDOVIZ
                  FROM T_TURREZ WHERE REZERVASYONID=@ID AND FIRMAID=@F",
                ("@ID", r.Id), ("@F", FirmaId));
            if (ex.Rows.Count == 0) throw new Exception("Rezervasyon bulunamadı.");
            DataRow er = ex.Rows[0];
            // Invoiced reservations are rejected before anything is deleted or written.
            if (DrUzanti.Tam(er, "FATID") > 0) throw new Exception("Bu rezervasyon faturalandığı için değiştirilemez.");
            fisId = DrUzanti.Tam(er, "MUHFISID");

            // eski holds the stored voucher fields, rounded the same way Etkenler rounds. Record
            // struct equality compares every field by value, with strings compared
            // case-sensitively. So a rate change from 30.12345 to 30.12349 (30.1234 vs 30.1235)
            // regenerates the voucher, while 30.12341 to 30.12344 does not.
            FisEtkenler eski = new(
                er["TARIH"] is DateTime et ? et.Date : default,
                er["SATISTARIHI"] is DateTime es ? es.Date : default,
                DrUzanti.Tam(er, "ACENTAID"), DrUzanti.Tam(er, "PROGRAMID"),
                DrUzanti.Str(er, "ODANO"), DrUzanti.Str(er, "ENO"),
                Math.Round(DrUzanti.Ondalik(er, "TOPLAMKISI"), 2), Math.Round(DrUzanti.Ondalik(er, "TOPLAMUCRET"), 2),
                Math.Round(DrUzanti.Ondalik(er, "DOVIZKURU"), 4), DrUzanti.Str(er, "DOVIZKODU"),
                Math.Round(DrUzanti.Ondalik(er, "NAKITALINAN"), 2), Math.Round(DrUzanti.Ondalik(er, "KKALINAN"), 2),
                Math.Round(DrUzanti.Ondalik(er, "TAHSILATKUR"), 4), DrUzanti.Str(er, "TAHSILATDOVIZ"));
            // Fiş yoksa ya da fişi etkileyen alanlardan biri değiştiyse fiş yeniden üretilir.
            fisUret = fisId <= 0 || !eski.Equals(Etkenler(r));
        }

        // Yeniden üretilecek fişin eskisi önce silinir.
        if (fisUret && fisId > 0)
            SpHelper.SorguCalistir("EXEC dbo.PRE_MUHFISSIL @FISUUID=@BOS1, @FISID=@FISID, @PARAMETRE=@BOS2",
                ("@BOS1", ""), ("@FISID", fisId.ToString()), ("@BOS2", ""));

        // By this point any stale voucher has already been removed through PRE_MUHFISSIL, before
        // the reservation row changes. When fisUret is false, the existing voucher and MUHFISID
        // are left as they are.
        int kayitId;
        if (r.Id <= 0)
        {
            // INSERT and SCOPE_IDENTITY run in one batch, so the new REZERVASYONID comes back from
            // the same statement; SIL starts at 0 and ADD_DATE takes the server time.
            kayitId = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO T_TURREZ (FIRMAID, SUBEID, SATISTARIHI, TARIH, SAAT, ENO, ZAMANTIPI, ACENTAID, OTELID,
                        PROGRAMID, BOLGEID, BELDEID, ODANO, MISAFIRADI, MISAFIRNOTU, GENELNOT, ODEMENOTU, TELEFON,
                        REHBER, KISI, FREEKISI, CCK, FREECCK, EKFIYAT, TOPLAMKISI, TOPLAMUCRET, DOVIZKURU, DOVIZKODU,
                        TLTUTAR, KAPORA, NAKITALINAN, KKALINAN, ACIKHESAP, TAHSILATKUR, TAHSILATDOVIZ, TSOFORID,
                        GSOFORID, TEKNEID, BELDESIRA, OTELSIRA, OTELKM, REZDURUMU, SATISTUTARI, TAHSILAT, ARACPLAKAID,
                        PROGRAMOTELSIRAID, UYRUK, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @SATISTARIHI, @TARIH, @SAAT, @ENO, @ZAMANTIPI, @ACENTA, @OTEL, @PROGRAM, @BOLGE,
                        @BELDE, @ODANO, @MISAFIR, @MNOT, @GNOT, @ONOT, @TEL, @REHBER, @KISI, @FKISI, @CCK, @FCCK,
                        @EKFIYAT, @TKISI, @TUCRET, @DKURU, @DKODU, @TLTUTAR, @KAPORA, @NAKIT, @KK, @ACIK, @TKUR,
                        @TDOVIZ, @TSOFOR, @GSOFOR, @TEKNE, @BSIRA, @OSIRA, @OKM, @REZDURUM, @STUTAR, @TAHSIL, @ARAC,
                        @POSIRA, @UYRUK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", Params(r)));
            // The log text joins the guest name and room number with backslashes.
            LogServis.Ekle("T_TURREZ", kayitId, $"Tur Rezervasyonu Eklendi \\ {r.MisafirAdi} \\ {r.OdaNo}");
        }
        else
        {
            // The change tracker is opened on the row before the UPDATE and finished with
            // DuzeltLogla after it, so the UPDATE must stay between the two calls.
            var izle = LogServis.Izle("T_TURREZ", "REZERVASYONID", r.Id);
            // The update is limited by FIRMAID as well as the id, and leaves FIRMAID, SUBEID, SIL,
            // MUHFISID and REZUUID unchanged; Params(r, r.Id) supplies @ID.
            SpHelper.SorguCalistir(
                @"UPDATE T_TURREZ SET SATISTARIHI=@SATISTARIHI, TARIH=@TARIH, SAAT=@SAAT, ENO=@ENO, ZAMANTIPI=@ZAMANTIPI,
                        ACENTAID=@ACENTA, OTELID=@OTEL, PROGRAMID=@PROGRAM, BOLGEID=@BOLGE, BELDEID=@BELDE, ODANO=@ODANO,
                        MISAFIRADI=@MISAFIR, MISAFIRNOTU=@MNOT, GENELNOT=@GNOT, ODEMENOTU=@ONOT, TELEFON=@TEL,
                        REHBER=@REHBER, KISI=@KISI, FREEKISI=@FKISI, CCK=@CCK, FREECCK=@FCCK, EKFIYAT=@EKFIYAT,
                        TOPLAMKISI=@TKISI, TOPLAMUCRET=@TUCRET, DOVIZKURU=@DKURU, DOVIZKODU=@DKODU, TLTUTAR=@TLTUTAR,
                        KAPORA=@KAPORA, NAKITALINAN=@NAKIT, KKALINAN=@KK, ACIKHESAP=@ACIK, TAHSILATKUR=@TKUR,
                        TAHSILATDOVIZ=@TDOVIZ, TSOFORID=@TSOFOR, GSOFORID=@GSOFOR, TEKNEID=@TEKNE, BELDESIRA=@BSIRA,
                        OTELSIRA=@OSIRA, OTELKM=@OKM, REZDURUMU=@REZDURUM, SATISTUTARI=@STUTAR, TAHSILAT=@TAHSIL,
                        ARACPLAKAID=@ARAC, PROGRAMOTELSIRAID=@POSIRA, UYRUK=@UYRUK,
                        EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE REZERVASYONID=@ID AND FIRMAID=@F", Params(r, r.Id));
            kayitId = r.Id;
            izle.DuzeltLogla();
        }

        // The voucher is built only after the row is written, because MuhasebeFisiUret reads
        // SATISTARIHI and ENO back from T_TURREZ and then stores the new MUHFISID on it.
        if (fisUret)
            MuhasebeFisiUret(kayitId);

        return kayitId;
    }

    private static (string, object)[] Params(TurRezervasyon r, int? id = null)
    {
        var liste = new List<(string, object)>
        {
            ("@F", FirmaId), ("@SUBE", SubeId), ("@SATISTARIHI", r.SatisTarihi.Date), ("@TARIH", r.Tarih.Date),
            ("@SAAT", r.Saat ?? (object)DBNull.Value), ("@ENO", r.Eno.Trim()), ("@ZAMANTIPI", r.ZamanTipi),
            ("@ACENTA", r.AcentaId), ("@OTEL", r.OtelId), ("@PROGRAM", r.ProgramId), ("@BOLGE", r.BolgeId),
            ("@BELDE", r.BeldeId), ("@ODANO", r.OdaNo.Trim()), ("@MISAFIR", r.MisafirAdi.Trim()),
            ("@MNOT", r.MisafirNotu.Trim()), ("@GNOT", r.GenelNot.Trim()), ("@ONOT", r.OdemeNotu.Trim()),
            ("@TEL", r.Telefon.Trim()), ("@REHBER", r.Rehber.Trim()), ("@KISI", r.Kisi), ("@FKISI", r.FreeKisi),
            ("@CCK", r.Cck), ("@FCCK", r.FreeCck), ("@EKFIYAT", r.EkFiyat), ("@TKISI", r.ToplamKisi),
            ("@TUCRET", r.ToplamUcret), ("@DKURU", r.DovizKuru), ("@DKODU", r.DovizKodu), ("@TLTUTAR", r.TlTutar),
            ("@KAPORA", r.Kapora), ("@NAKIT", r.NakitAlinan), ("@KK", r.KkAlinan), ("@ACIK", r.AcikHesap),
            ("@TKUR", r.TahsilatKur), ("@TDOVIZ", r.TahsilatDoviz),
            ("@TSOFOR", r.TSoforId > 0 ? r.TSoforId : DBNull.Value), ("@GSOFOR", r.GSoforId > 0 ? r.GSoforId : DBNull.Value),
            ("@TEKNE", r.TekneId > 0 ? r.TekneId : DBNull.Value), ("@BSIRA", r.BeldeSira), ("@OSIRA", r.OtelSira),
            ("@OKM", r.OtelKm), ("@REZDURUM", r.RezDurumu), ("@STUTAR", r.SatisTutari), ("@TAHSIL", r.Tahsilat),
            ("@ARAC", r.AracPlakaId > 0 ? r.AracPlakaId : DBNull.Value), ("@POSIRA", r.ProgramOtelSiraId > 0 ? r.ProgramOtelSiraId : DBNull.Value),
            ("@UYRUK", r.Uyruk.Trim()), ("@U", UserId),
        };
        if (id is not null) liste.Add(("@ID", id.Value));
        return liste.ToArray();
    }

    // Rezervasyonun muhasebe fişini üretir: PRL_REZMUHFIS'in döndürdüğü satırlar fişe yazılır,
    // fiş toplamları hesaplanır ve fiş rezervasyona bağlanır.
    private static void MuhasebeFisiUret(int rezervasyonId)
    {
        // The procedure returns the voucher lines for the reservation. With no lines, the method
        // returns without creating a voucher or touching MUHFISID and REZUUID.
        DataTable t = SpHelper.SorguTablo("EXEC dbo.PRL_REZMUHFIS @REZID=@REZID",
            ("@REZID", rezervasyonId));
        if (t.Rows.Count == 0) return;

        DataTable rez = SpHelper.SorguTablo("SELECT SATISTARIHI, ENO FROM T_TURREZ WHERE REZERVASYONID=@ID AND FIRMAID=@F",
            ("@ID", rezervasyonId), ("@F", FirmaId));
        // The voucher is dated on the sale date, or today if that is missing, and ENO becomes its
        // document number.
        DateTime fisTarih = rez.Rows.Count > 0 && rez.Rows[0]["SATISTARIHI"] is DateTime d ? d : DateTime.Today;
        string belgeNo = rez.Rows.Count > 0 ? DrUzanti.Str(rez.Rows[0], "ENO") : "";

        const string fisTur = "Mahsup";
        // The voucher number comes from FNMUH_FISNO_VER, given the branch id, the voucher type and
        // the date as yyyy-MM-dd text. A null result becomes an empty number.
        string fisNoJs = SpHelper.Skaler("SELECT dbo.FNMUH_FISNO_VER(@SUBE, @TUR, @TARIH)",
            ("@SUBE", SubeId.ToString()), ("@TUR", fisTur), ("@TARIH", fisTarih.ToString("yyyy-MM-dd"))) as string ?? "";

        // A new GUID identifies the voucher: the totals procedure below receives it, and it is
        // also saved to REZUUID.
        Guid uuid = Guid.NewGuid();
        // Inserts the voucher header, linked back to this reservation through ENTKAYNAKID and
        // ENTKAYNAK, and returns its new id from the same batch.
        int fisId = Convert.ToInt32(SpHelper.Skaler(
            @"INSERT INTO MUH_FIS (FIRMAID, SUBEID, TARIH, FISNO, FISTURID, FISTURU, MODULID, MODULEKRANID,
                     ACIKLAMA, BELGENO, ENTKAYNAKID, ENTKAYNAK, FISUUID, FISDURUMID, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @SUBE, @TARIH, @FISNO, 41, @TUR, 1, 1, @ACK, @BELGE, @REZID, 'T_TURREZ', @UUID, 0, 0,
                      GETDATE(), @U);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@SUBE", SubeId), ("@TARIH", fisTarih.Date), ("@FISNO", fisNoJs),
            ("@TUR", fisTur), ("@ACK", "Tur Satış Fişi"), ("@BELGE", belgeNo), ("@REZID", rezervasyonId),
            ("@UUID", uuid), ("@U", UserId)));

        // Each returned row becomes one voucher line. TUTAR is debit plus credit, so BORC 150 with
        // ALACAK 0 gives 150, and DTUTAR does the same for the currency columns. A missing
        // currency defaults to TL and a missing rate to 1.
        foreach (DataRow r in t.Rows)
        {
            SpHelper.SorguCalistir(
                @"INSERT INTO MUH_HESAPISL (FISID, HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR, BORC, ALACAK, DBORC, DALACAK)
                  VALUES (@FISID, @HESAP, @ACK, @DOVIZ, @KUR, @TUTAR, @DTUTAR, @BORC, @ALACAK, @DBORC, @DALACAK)",
                ("@FISID", fisId), ("@HESAP", DrUzanti.Tam(r, "HESAPID")), ("@ACK", DrUzanti.Str(r, "ACIKLAMA")),
                ("@DOVIZ", DrUzanti.Str(r, "DOVIZKODU", "TL")), ("@KUR", DrUzanti.Ondalik(r, "DOVIZKURU", 1m)),
                ("@TUTAR", DrUzanti.Ondalik(r, "BORC") + DrUzanti.Ondalik(r, "ALACAK")),
                ("@DTUTAR", DrUzanti.Ondalik(r, "DBORC") + DrUzanti.Ondalik(r, "DALACAK")),
                ("@BORC", DrUzanti.Ondalik(r, "BORC")), ("@ALACAK", DrUzanti.Ondalik(r, "ALACAK")),
                ("@DBORC", DrUzanti.Ondalik(r, "DBORC")), ("@DALACAK", DrUzanti.Ondalik(r, "DALACAK")));
        }

        // Totals are computed only after all lines are inserted. The reservation is then linked to
        // the new voucher id and GUID, which RezervasyonKaydet and RezervasyonSil read back as
        // MUHFISID.
        SpHelper.SorguCalistir("EXEC dbo.PRE_MUHFISTOPLAM @FISUUID=@UUID", ("@UUID", uuid.ToString()));
        SpHelper.SorguCalistir("UPDATE T_TURREZ SET MUHFISID=@FISID, REZUUID=@UUID WHERE REZERVASYONID=@ID AND FIRMAID=@F",
            ("@FISID", fisId), ("@UUID", uuid), ("@ID", rezervasyonId), ("@F", FirmaId));
    }

    // ── Sil (önce bağlı muhasebe fişi silinir) ──
    /// <summary>Rezervasyonu silinmiş olarak işaretler (SIL=-2). Faturalanmış kayıt (FATID&gt;0) silinmez;
    /// bağlı muhasebe fişi varsa önce o silinir.</summary>
    public static void RezervasyonSil(int id, string misafirAdi)
    {
        // Only the invoice and voucher links are read. A missing row or an invoiced reservation
        // stops the delete before anything changes.
        DataTable t = SpHelper.SorguTablo("SELECT ISNULL(FATID,0) FATID, ISNULL(MUHFISID,0) MUHFISID FROM T_TURREZ WHERE REZERVASYONID=@ID AND FIRMAID=@F",
            ("@ID", id), ("@F", FirmaId));
        if (t.Rows.Count == 0) throw new Exception("Rezervasyon bulunamadı.");
        if (DrUzanti.Tam(t.Rows[0], "FATID") > 0) throw new Exception("Faturalanmış rezervasyon silinemez.");
        int fisId = DrUzanti.Tam(t.Rows[0], "MUHFISID");
        // The voucher is removed through PRE_ISLEMSIL before the row is marked, with every
        // argument passed as text and @FATSIL given as HAYIR.
        if (fisId > 0)
            SpHelper.SorguCalistir("EXEC dbo.PRE_ISLEMSIL @FIRMAID=@F, @FISID=@FISID, @FATSIL=@FS, @USERID=@U",
                ("@F", FirmaId.ToString()), ("@FISID", fisId.ToString()), ("@FS", "HAYIR"), ("@U", UserId.ToString()));
        // The row is kept with SIL set to -2, which only SilKosul's third branch matches, so it
        // drops out of both active and passive lists; MUHFISID is not cleared here.
        SpHelper.SorguCalistir("UPDATE T_TURREZ SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE REZERVASYONID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        // The log uses the guest name the caller passed in, not a value read from the row.
        LogServis.Sil("T_TURREZ", id, $"Tur Rezervasyonu Silindi \\ {misafirAdi}");
    }
}
