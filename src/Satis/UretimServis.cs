/*
 * Serves the production screens from SQL Server tables scoped to the session user's company.
 * Recipe lines read by ReceteSatirlari feed three places: HammaddeIhtiyaci, which totals material
 * needs; SiparisKontrol, which checks whether short order items can be produced; and FisKaydet,
 * which turns them into consumption lines. Bakiyeler supplies the stock balances that the two
 * planning methods compare against. Each save writes its header, clears the detail rows and
 * rewrites them inside one transaction, and logs only after commit. Deletes set SIL=-2 instead of
 * removing rows. Sale prices pass through NetSatisFiyati with the rates from Kurlar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

// ============================================================
// ÜRETİM MODÜLÜ
//  · Üretim Reçeteleri (URETIMRECETE + RECETEDETAY)
//  · Üretim Fişi: DEPOFIS(ISLEM='URETIM') mamul girişi + bağlı
//      DEPOFIS(ISLEM='TUKETIM') hammadde tüketimi (URUNFISID ile karşılıklı bağlı)
//      - MAMUL kalemi   : DEPOFISISL(ISLREFID=RECETEID)
//      - TÜKETİM satırı : DEPOFISISL(STOKID=hammadde, ISLREFID=mamul stok,
//                                    TEMPITSID=üretim fişi)
//  · Hammadde İhtiyacı : reçetelerden stok gereksinimi ve mevcut bakiye
//  · Sipariş kontrolü  : eksik kalan kalemler için reçeteyle üretilebilirlik
//  · Üretim Analizi    : mamul/hammadde dökümü + günlük maliyet/satış değeri
// ============================================================

public static class UretimServis
{
    /// <summary>
    /// Screen id that ModulAktif looks for in the company's active module list.
    /// </summary>
    public const int EkranId = 294;
    /// <summary>
    /// Prefix for the consumption slip's ACIKLAMA. TuketimParam appends the slip's ENO after a
    /// space when one is set.
    /// </summary>
    private const string TuketimAciklama = "Üretim Fişi";
    /// <summary>
    /// Price columns that NetSatisFiyati reads, with NULLs already replaced. The query that embeds
    /// this string must alias STOK as S. FisSatirlari and Analiz write the same columns inline.
    /// </summary>
    private const string FiyatKolonlari = "ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SFIYAT1KDV,0) SFIYAT1KDV, ISNULL(S.SATISKDV,0) SATISKDV, ISNULL(S.SDOVIZ1,'TL') SDOVIZ1";

    /// <summary>
    /// Read from the session on every access, so each query uses whichever user is logged in at
    /// that moment.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// Builds a SQL filter on the SIL column, treating NULL as 0. Aktif matches 0 and Pasif matches
    /// -1. Any other status matches everything except 0 and -1, which includes the -2 written by
    /// ReceteSil and FisSil. The alias is concatenated straight into the SQL text, so callers pass
    /// only fixed table aliases.
    /// </summary>
    private static string SilKosul(string alias, KayitDurum durum)
    {
        switch (durum)
        {
            case KayitDurum.Aktif:
                return "ISNULL(" + alias + ".SIL,0)=0";
            case KayitDurum.Pasif:
                return "ISNULL(" + alias + ".SIL,0)=-1";
            default:
                return "ISNULL(" + alias + ".SIL,0) NOT IN (0,-1)";
        }
    }

    /// <summary>
    /// Any exception while reading the module list yields false, so a lookup failure hides the
    /// module instead of failing the caller.
    /// </summary>
    public static bool ModulAktif()
    {
        try
        {
            return KullaniciServis.AktifFirmaModulleri().Contains(EkranId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On failure this returns an empty rate table. NetSatisFiyati then leaves foreign-currency
    /// prices in their own currency.
    /// </summary>
    private static Dictionary<string, decimal> Kurlar()
    {
        try
        {
            return SatisServis.KurGetir();
        }
        catch
        {
            return new Dictionary<string, decimal>();
        }
    }

    /// <summary>
    /// Turns the stock's first sale price into a net TL figure. Example: SFIYAT1 118 with VAT
    /// included and SATISKDV 18 gives 118 / 1.18 = 100. With SDOVIZ1 USD and a rate of 30, that
    /// becomes 3000. The result is rounded to 4 decimals. A non-positive price returns 0. A
    /// currency that is missing from the rates, or has a rate of 0 or less, is left unconverted.
    /// </summary>
    private static decimal NetSatisFiyati(DataRow r, Dictionary<string, decimal> kurlar)
    {
        decimal fiyat = DrUzanti.Ondalik(r, "SFIYAT1", 0m);
        if (fiyat <= 0m)
            return 0m;
        if (DrUzanti.Bool(r, "SFIYAT1KDV"))
            fiyat /= 1m + DrUzanti.Ondalik(r, "SATISKDV", 0m) / 100m;
        string doviz = DrUzanti.Str(r, "SDOVIZ1", "TL").Trim();
        if (doviz.Length > 0 && !doviz.Equals("TL", StringComparison.OrdinalIgnoreCase)
            && kurlar.TryGetValue(doviz, out decimal kur) && kur > 0m)
            fiyat *= kur;
        return Math.Round(fiyat, 4);
    }

    public static List<UretimRecete> Receteler(KayitDurum durum = KayitDurum.Aktif)
    {
        var liste = new List<UretimRecete>();
        var kurlar = Kurlar();
        // The SATIR subquery counts detail lines per recipe so list screens need not load them.
        // Rows come back ordered by recipe name. The rate table is read once for all rows.
        var dt = SpHelper.SorguTablo(
            $@"SELECT R.URETIMRECETEID, ISNULL(R.STOKID,0) STOKID, ISNULL(S.ADI,'') MAMULADI,
                      ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.BIRIM,'ADET') BIRIM, {FiyatKolonlari},
                      ISNULL(R.RECETEADI,'') RECETEADI, ISNULL(R.CARPAN,1) CARPAN,
                      ISNULL(R.RECETEMALIYETI,0) RECETEMALIYETI, ISNULL(R.ACIKLAMA,'') ACIKLAMA,
                      R.ADD_DATE,
                      (SELECT COUNT(*) FROM RECETEDETAY D WITH (NOLOCK) WHERE D.URETIMRECETEID=R.URETIMRECETEID) SATIR
               FROM URETIMRECETE R WITH (NOLOCK)
               LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=R.STOKID
               WHERE R.FIRMAID=@F AND {SilKosul("R", durum)}
               ORDER BY R.RECETEADI",
            ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
            liste.Add(ReceteOku(r, kurlar));
        return liste;
    }

    /// <summary>
    /// Maps one row of the Receteler query into a recipe object. It needs the price columns, so it
    /// only works with that query's column set.
    /// </summary>
    private static UretimRecete ReceteOku(DataRow r, Dictionary<string, decimal> kurlar)
    {
        var recete = new UretimRecete
        {
            SatisFiyat = NetSatisFiyati(r, kurlar),
            Id = DrUzanti.Tam(r, "URETIMRECETEID", 0),
            StokId = DrUzanti.Tam(r, "STOKID", 0),
            MamulAdi = DrUzanti.Str(r, "MAMULADI", ""),
            MamulBarkod = DrUzanti.Str(r, "BARKOD", ""),
            MamulBirim = DrUzanti.Str(r, "BIRIM", "ADET"),
            ReceteAdi = DrUzanti.Str(r, "RECETEADI", "")
        };
        decimal carpan = DrUzanti.Ondalik(r, "CARPAN", 0m);
        // A missing or non-positive multiplier is stored as 1. Because of this, SiparisKontrol can
        // divide by Carpan without a zero check.
        recete.Carpan = carpan > 0m ? carpan : 1m;
        recete.Maliyet = DrUzanti.Ondalik(r, "RECETEMALIYETI", 0m);
        recete.Aciklama = DrUzanti.Str(r, "ACIKLAMA", "");
        // A NULL ADD_DATE arrives as DBNull, which fails the pattern, so Tarih becomes null.
        recete.Tarih = r["ADD_DATE"] is DateTime tarih ? tarih : null;
        recete.SatirSayisi = DrUzanti.Tam(r, "SATIR", 0);
        return recete;
    }

    /// <summary>
    /// Loads every active recipe and filters in memory, newest id first. SiparisKontrol picks the
    /// first recipe with the same ordering, so index 0 here is the recipe it would use.
    /// </summary>
    public static List<UretimRecete> MamulReceteleri(int stokId)
    {
        return Receteler(KayitDurum.Aktif)
            .Where(r => r.StokId == stokId)
            .OrderByDescending(r => r.Id)
            .ToList();
    }

    /// <summary>
    /// Returns a recipe's lines in insertion order. The unit falls back from the line's own unit
    /// (an empty string counts as missing) to the stock's unit, then to ADET. There is no company
    /// filter; the recipe id alone selects the rows.
    /// </summary>
    public static List<UretimReceteSatir> ReceteSatirlari(int receteId)
    {
        var liste = new List<UretimReceteSatir>();
        var dt = SpHelper.SorguTablo(
            @"SELECT D.RECETEDETAYID, ISNULL(D.STOKID,0) STOKID, ISNULL(D.KODU,'') KODU,
                     ISNULL(S.ADI,'') ADI, ISNULL(NULLIF(D.BIRIM,''), ISNULL(S.BIRIM,'ADET')) BIRIM,
                     ISNULL(D.MIKTAR,0) MIKTAR, ISNULL(D.FIREY,0) FIREY, ISNULL(D.BIRIMMALIYET,0) BIRIMMALIYET
              FROM RECETEDETAY D WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=D.STOKID
              WHERE D.URETIMRECETEID=@R
              ORDER BY D.RECETEDETAYID",
            ("@R", receteId));
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new UretimReceteSatir
            {
                Id = DrUzanti.Tam(r, "RECETEDETAYID", 0),
                StokId = DrUzanti.Tam(r, "STOKID", 0),
                Kodu = DrUzanti.Str(r, "KODU", ""),
                StokAdi = DrUzanti.Str(r, "ADI", ""),
                Birim = DrUzanti.Str(r, "BIRIM", "ADET"),
                Miktar = DrUzanti.Ondalik(r, "MIKTAR", 0m),
                FireYuzde = DrUzanti.Ondalik(r, "FIREY", 0m),
                BirimMaliyet = DrUzanti.Ondalik(r, "BIRIMMALIYET", 0m)
            });
        }
        return liste;
    }

    /// <summary>
    /// A recipe Id of 0 or less means insert; otherwise update. The header cost is the sum of the
    /// line Maliyet values passed in, not a value read from the database. For edits, the log
    /// tracker is created before any write and is used only after commit.
    /// </summary>
    public static int ReceteKaydet(UretimRecete r, IReadOnlyList<UretimReceteSatir> satirlar)
    {
        var k = Oturum.Kullanici;
        decimal toplamMaliyet = satirlar.Sum(s => s.Maliyet);
        bool yeni = r.Id <= 0;
        LogIzleme? izleme = yeni ? null : LogServis.Izle("URETIMRECETE", "URETIMRECETEID", r.Id);
        int id = r.Id;

        using var con = DbBaglanti.Ac(Oturum.Dize);
        using var tran = con.BeginTransaction();
        try
        {
            // The INSERT stores TARIH as dd.mm.yyyy text (style 104 into NCHAR(10)). Both branches
            // end with a SELECT, so ExecuteScalar returns the row id either way.
            var cmd = new SqlCommand(yeni
                ? @"INSERT INTO URETIMRECETE (FIRMAID, SUBEID, TARIH, STOKID, RECETEADI, RECETEMALIYETI,
                                              ACIKLAMA, CARPAN, ADD_DATE, ADD_USERID, SIL)
                    VALUES (@FIRMA, @SUBE, CONVERT(NCHAR(10), GETDATE(), 104), @STOK, @AD, @MALIYET,
                            @ACIK, @CARPAN, GETDATE(), @USER, 0);
                    SELECT CAST(SCOPE_IDENTITY() AS INT)"
                : @"UPDATE URETIMRECETE SET STOKID=@STOK, RECETEADI=@AD, RECETEMALIYETI=@MALIYET,
                           ACIKLAMA=@ACIK, CARPAN=@CARPAN, EDIT_DATE=GETDATE(), EDIT_USERID=@USER
                    WHERE URETIMRECETEID=@ID AND FIRMAID=@FIRMA;
                    SELECT @ID", con, tran);
            // Both statement variants share one parameter set; the INSERT simply ignores @ID.
            cmd.Parameters.AddWithValue("@ID", r.Id);
            cmd.Parameters.AddWithValue("@FIRMA", k.FirmaId);
            cmd.Parameters.AddWithValue("@SUBE", k.SubeId);
            cmd.Parameters.AddWithValue("@STOK", r.StokId);
            // Kes cuts text to the column widths: 50 for the name, 100 for the description, and 20
            // and 10 for code and unit below.
            cmd.Parameters.AddWithValue("@AD", Kes(r.ReceteAdi, 50));
            cmd.Parameters.AddWithValue("@MALIYET", (double)toplamMaliyet);
            cmd.Parameters.AddWithValue("@ACIK", Kes(r.Aciklama, 100));
            cmd.Parameters.AddWithValue("@CARPAN", (double)(r.Carpan > 0m ? r.Carpan : 1m));
            cmd.Parameters.AddWithValue("@USER", k.NovaUserId);
            id = Convert.ToInt32(cmd.ExecuteScalar());

            // Lines are replaced wholesale: delete all, then reinsert. Detail ids therefore change
            // on every save. Because this runs inside the transaction, a failure restores the old
            // lines.
            var sil = new SqlCommand("DELETE FROM RECETEDETAY WHERE URETIMRECETEID=@ID", con, tran);
            sil.Parameters.Add(new SqlParameter("@ID", id));
            sil.ExecuteNonQuery();

            foreach (var s in satirlar)
            {
                // DOVIZ is fixed to TL and KUR to 1, so every stored line cost is treated as TL.
                var ekle = new SqlCommand(
                    @"INSERT INTO RECETEDETAY (URETIMRECETEID, KODU, STOKID, BIRIM, MIKTAR, FIREY, FIRE,
                                               DOVIZ, KUR, BIRIMMALIYET, RECETEMALIYET, FIREMALIYET)
                      VALUES (@R, @KODU, @STOK, @BIRIM, @MIKTAR, @FIREY, @FIRE,
                              'TL', 1, @BMAL, @RMAL, @FMAL)", con, tran);
                ekle.Parameters.AddWithValue("@R", id);
                ekle.Parameters.AddWithValue("@KODU", Kes(s.Kodu, 20));
                ekle.Parameters.AddWithValue("@STOK", s.StokId);
                ekle.Parameters.AddWithValue("@BIRIM", Kes(s.Birim, 10));
                ekle.Parameters.AddWithValue("@MIKTAR", (double)s.Miktar);
                ekle.Parameters.AddWithValue("@FIREY", (double)s.FireYuzde);
                ekle.Parameters.AddWithValue("@FIRE", (double)s.Fire);
                ekle.Parameters.AddWithValue("@BMAL", (double)s.BirimMaliyet);
                ekle.Parameters.AddWithValue("@RMAL", (double)s.Maliyet);
                ekle.Parameters.AddWithValue("@FMAL", (double)s.FireMaliyet);
                ekle.ExecuteNonQuery();
            }
            tran.Commit();
        }
        catch
        {
            // Rolls back and rethrows. Because logging comes after this block, a failed save
            // leaves no log entry.
            tran.Rollback();
            throw;
        }

        // New recipes get an "added" entry showing the name and total cost with two decimals.
        // Edits go through the tracker captured before the write.
        if (yeni)
            LogServis.Ekle("URETIMRECETE", id, $"Üretim Reçetesi Eklendi \\ {r.ReceteAdi} \\ {toplamMaliyet:N2}");
        else
            izleme!.DuzeltLogla(null);
        return id;
    }

    /// <summary>
    /// Soft delete with SIL=-2. The recipe then drops out of both the Aktif and Pasif lists, and
    /// its detail rows are left untouched.
    /// </summary>
    public static void ReceteSil(int id, string ad)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            "UPDATE URETIMRECETE SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE URETIMRECETEID=@ID AND FIRMAID=@F",
            ("@ID", id), ("@F", k.FirmaId), ("@U", k.NovaUserId));
        LogServis.Sil("URETIMRECETE", id, "Üretim Reçetesi Silindi \\ " + ad);
    }

    /// <summary>
    /// Recalculates recipe costs for the company's active recipes in two steps. The second step
    /// reads values written by the first, so their order matters. Returns the value that
    /// SorguCalistir reports for the header update, and logs that same number as the recipe count.
    /// </summary>
    public static int MaliyetleriGuncelle()
    {
        int firma = FirmaId;
        // The unit cost comes from the stock's MALIYET, then SALISFIYAT, then the line's existing
        // cost, then 0; NULLIF makes a zero fall through to the next source. Example: MIKTAR 2,
        // FIREY 10, unit cost 5 gives FIRE 0.2, RECETEMALIYET 2.2 × 5 = 11 and FIREMALIYET 1.
        // Lines whose STOK row is missing are skipped by the inner join.
        SpHelper.SorguCalistir(
            @"UPDATE D SET
                  D.BIRIMMALIYET  = M.MAL,
                  D.FIRE          = ISNULL(D.MIKTAR,0) * ISNULL(D.FIREY,0) / 100.0,
                  D.RECETEMALIYET = (ISNULL(D.MIKTAR,0) + ISNULL(D.MIKTAR,0) * ISNULL(D.FIREY,0) / 100.0) * M.MAL,
                  D.FIREMALIYET   = (ISNULL(D.MIKTAR,0) * ISNULL(D.FIREY,0) / 100.0) * M.MAL
              FROM RECETEDETAY D
              INNER JOIN URETIMRECETE R ON R.URETIMRECETEID=D.URETIMRECETEID
              INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=D.STOKID
              CROSS APPLY (SELECT COALESCE(NULLIF(S.MALIYET,0), NULLIF(S.SALISFIYAT,0), D.BIRIMMALIYET, 0) MAL) M
              WHERE R.FIRMAID=@F AND ISNULL(R.SIL,0)=0",
            ("@F", firma));
        // Each header total becomes the sum of its lines' RECETEMALIYET, or 0 when the recipe has
        // no lines.
        int adet = SpHelper.SorguCalistir(
            @"UPDATE R SET R.RECETEMALIYETI = ISNULL((SELECT SUM(ISNULL(D.RECETEMALIYET,0)) FROM RECETEDETAY D
                                                       WHERE D.URETIMRECETEID=R.URETIMRECETEID),0),
                          R.EDIT_DATE = GETDATE()
              FROM URETIMRECETE R
              WHERE R.FIRMAID=@F AND ISNULL(R.SIL,0)=0",
            ("@F", firma));
        LogServis.Ekle("URETIMRECETE", 0, $"Reçete Maliyetleri Güncellendi \\ {adet} reçete");
        return adet;
    }

    /// <summary>
    /// Input pairs are (recipe id, batch count). Pairs with a non-positive id or count are dropped.
    /// Repeated recipes are summed first, so each recipe's lines are read once. Example: recipe 7
    /// with counts 3 and 2 becomes 5, and a line with Tuketim 0.5 then needs 2.5. Materials are
    /// merged across recipes by stock id. Name, unit and cost come from the first line seen for
    /// that stock.
    /// </summary>
    public static List<HammaddeIhtiyac> HammaddeIhtiyaci(IEnumerable<(int, decimal)> uretim, int depoId)
    {
        var ihtiyaclar = new Dictionary<int, HammaddeIhtiyac>();
        foreach (var grup in uretim.Where(u => u.Item1 > 0 && u.Item2 > 0m).GroupBy(u => u.Item1))
        {
            decimal miktar = grup.Sum(g => g.Item2);
            foreach (var satir in ReceteSatirlari(grup.Key))
            {
                if (satir.StokId <= 0)
                    continue;
                if (!ihtiyaclar.TryGetValue(satir.StokId, out var ihtiyac))
                {
                    ihtiyac = new HammaddeIhtiyac
                    {
                        StokId = satir.StokId,
                        StokAdi = satir.StokAdi,
                        Birim = satir.Birim,
                        BirimMaliyet = satir.BirimMaliyet
                    };
                    ihtiyaclar[satir.StokId] = ihtiyac;
                }
                // Each line's Tuketim is multiplied by the batch count, the same way FisKaydet
                // multiplies by Parti.
                ihtiyac.Gereken += satir.Tuketim * miktar;
            }
        }

        // Balances are fetched only when something is needed. A depot id of 0 reads all depots.
        if (ihtiyaclar.Count > 0)
        {
            var bakiyeler = Bakiyeler(depoId);
            foreach (var ihtiyac in ihtiyaclar.Values)
                ihtiyac.Mevcut = bakiyeler.TryGetValue(ihtiyac.StokId, out decimal mevcut) ? mevcut : 0m;
        }
        // Materials are sorted by stock name.
        return ihtiyaclar.Values.OrderBy(h => h.StokAdi).ToList();
    }

    public static Dictionary<int, decimal> Bakiyeler(int depoId)
    {
        var k = Oturum.Kullanici;
        DataTable dt = depoId > 0
            ? SpHelper.SpTablo("MOBIL_STOKBAKIYE_YENI",
                ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)),
                ("@TARIH2", DateTime.Today), ("@DEPOID", depoId))
            : SpHelper.SpTablo("MOBIL_STOKBAKIYE_YENI",
                ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)),
                ("@TARIH2", DateTime.Today));
        var bakiyeler = new Dictionary<int, decimal>();
        foreach (DataRow r in dt.Rows)
        {
            int stokId = DrUzanti.Tam(r, "STOKID", 0);
            // Keeps a running total per stock, because the procedure may return several rows for
            // one item.
            bakiyeler[stokId] = (bakiyeler.TryGetValue(stokId, out decimal onceki) ? onceki : 0m)
                + DrUzanti.Ondalik(r, "KALAN", 0m);
        }
        return bakiyeler;
    }

    /// <summary>
    /// Returns the summed quantity per stock on one slip. It returns empty without querying for a
    /// non-positive id, and it also returns empty when the slip is soft-deleted. When depoId is
    /// non-zero, the slip's CDEPOID must match it. The slip's ISLEM value is not checked.
    /// </summary>
    public static Dictionary<int, decimal> FisTuketimi(int tuketimFisId, int depoId)
    {
        var tuketim = new Dictionary<int, decimal>();
        if (tuketimFisId <= 0)
            return tuketim;
        var dt = SpHelper.SorguTablo(
            @"SELECT I.STOKID, SUM(ISNULL(I.MIKTAR,0)) MIKTAR
              FROM DEPOFISISL I WITH (NOLOCK)
              INNER JOIN DEPOFIS D WITH (NOLOCK) ON D.DEPOFISID=I.DEPOFISID
              WHERE I.DEPOFISID=@T AND ISNULL(D.SIL,0)=0 AND (@D=0 OR D.CDEPOID=@D)
              GROUP BY I.STOKID",
            ("@T", tuketimFisId), ("@D", depoId));
        foreach (DataRow r in dt.Rows)
            tuketim[DrUzanti.Tam(r, "STOKID", 0)] = DrUzanti.Ondalik(r, "MIKTAR", 0m);
        return tuketim;
    }

    /// <summary>
    /// Input tuples are (stock id, code, name, quantity). Only items whose free stock cannot cover
    /// the order appear in the result. haricSiparisId is passed unchanged to
    /// SiparisServis.Rezerveler.
    /// </summary>
    public static List<SiparisStokDurumu> SiparisKontrol(IEnumerable<(int, string, string, decimal)> satirlar, int haricSiparisId = 0)
    {
        // Merges duplicate stock lines. Code and name come from the first occurrence, and
        // quantities are summed.
        var kalemler = satirlar
            .Where(s => s.Item1 > 0 && s.Item4 > 0m)
            .GroupBy(s => s.Item1)
            .Select(g => (g.Key, g.First().Item2, g.First().Item3, g.Sum(x => x.Item4)))
            .ToList();
        var sonuc = new List<SiparisStokDurumu>();
        if (kalemler.Count == 0)
            return sonuc;

        // Balances cover all depots. Rezerveler and Receteler are each called once here, before
        // the loop.
        var bakiyeler = Bakiyeler(0);
        var rezerveler = SiparisServis.Rezerveler(kalemler.Select(x => x.Item1), haricSiparisId);
        var receteler = Receteler(KayitDurum.Aktif);

        foreach (var (stokId, kodu, adi, miktar) in kalemler)
        {
            // Sums the first element of every reservation entry recorded for this stock.
            decimal rezerve = rezerveler.TryGetValue(stokId, out var rez) ? rez.Values.Sum(v => v.Item1) : 0m;
            // Free stock is balance minus reservations and can be negative. Example: balance 5 and
            // reserved 7 gives -2.
            decimal serbest = (bakiyeler.TryGetValue(stokId, out decimal bakiye) ? bakiye : 0m) - rezerve;
            if (serbest >= miktar)
                continue;

            var recete = receteler
                .Where(r => r.StokId == stokId)
                .OrderByDescending(r => r.Id)
                .FirstOrDefault();
            // With no active recipe, the item is reported as not producible, with a producible
            // quantity of 0 and no material list.
            if (recete == null)
            {
                sonuc.Add(new SiparisStokDurumu(stokId, kodu, adi, miktar, serbest, false, 0m, Array.Empty<HammaddeIhtiyac>()));
                continue;
            }

            // Only lines with a stock id and positive consumption count. Any other line can
            // neither limit output nor be reported short.
            var receteSatirlari = ReceteSatirlari(recete.Id)
                .Where(s => s.StokId > 0 && s.Tuketim > 0m)
                .ToList();
            // Starts at MaxValue so the first line's figure replaces it in Math.Min. A recipe with
            // no usable lines starts, and stays, at 0.
            decimal uretilebilir = receteSatirlari.Count == 0 ? 0m : decimal.MaxValue;
            // Shortfall is the ordered quantity minus any positive free stock. Example: order 10
            // with free 3 gives 7; order 10 with free -2 gives 10.
            decimal eksikMiktar = miktar - Math.Max(0m, serbest);
            var eksikler = new List<HammaddeIhtiyac>();
            foreach (var satir in receteSatirlari)
            {
                // Consumption per unit of product is Tuketim divided by Carpan. Example: Tuketim 4
                // and Carpan 2 give 2 per unit.
                decimal birimTuketim = satir.Tuketim / recete.Carpan;
                // Negative balances count as 0. Each order item is checked against the full
                // material balance, so a material shared by two items is not deducted between
                // them.
                decimal mevcut = Math.Max(0m, bakiyeler.TryGetValue(satir.StokId, out decimal hb) ? hb : 0m);
                // Whole units only. With 7 in stock and 2 per unit, floor(3.5) = 3, and the lowest
                // figure across all lines wins.
                uretilebilir = Math.Min(uretilebilir, Math.Floor(mevcut / birimTuketim));
                // Only materials whose stock is below the shortfall's need are listed.
                decimal gereken = birimTuketim * eksikMiktar;
                if (mevcut < gereken)
                {
                    eksikler.Add(new HammaddeIhtiyac
                    {
                        StokId = satir.StokId,
                        StokAdi = satir.StokAdi,
                        Birim = satir.Birim,
                        Gereken = gereken,
                        Mevcut = mevcut
                    });
                }
            }
            if (uretilebilir == decimal.MaxValue)
                uretilebilir = 0m;
            sonuc.Add(new SiparisStokDurumu(stokId, kodu, adi, miktar, serbest, true, uretilebilir, eksikler));
        }
        return sonuc;
    }

    /// <summary>
    /// Lists production slips for the date range, counting both end dates in full; the upper bound
    /// is the day after t2, exclusive. The output branch and depot come from the linked consumption
    /// slip. The input depot comes from the production slip itself. Newest slips come first.
    /// </summary>
    public static List<UretimFisi> Fisler(KayitDurum durum, DateTime t1, DateTime t2)
    {
        var liste = new List<UretimFisi>();
        // MAMULLER joins the slip's product names in line order with FOR XML PATH. STUFF then
        // removes the leading ", ".
        var dt = SpHelper.SorguTablo(
            @"SELECT DF.DEPOFISID, ISNULL(DF.URUNFISID,0) URUNFISID, DF.TARIH, ISNULL(DF.ENO,'') ENO,
                      ISNULL(DF.ACIKLAMA,'') ACIKLAMA, ISNULL(DF.GSUBEID,0) GSUBEID, ISNULL(DF.GDEPOID,0) GDEPOID,
                      ISNULL(TF.CSUBEID,0) CSUBEID, ISNULL(TF.CDEPOID,0) CDEPOID,
                      ISNULL(DF.TADET,0) TADET, ISNULL(DF.TTUTAR,0) TTUTAR,
                      ISNULL(GD.DEPOADI,'') GDEPOADI, ISNULL(CD.DEPOADI,'') CDEPOADI,
                      ISNULL(STUFF((SELECT ', ' + ISNULL(S.ADI,'') FROM DEPOFISISL I WITH (NOLOCK)
                                    LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=I.STOKID
                                    WHERE I.DEPOFISID=DF.DEPOFISID ORDER BY I.DEPOFISISLID
                                    FOR XML PATH(''), TYPE).value('.','nvarchar(max)'),1,2,''),'') MAMULLER
               FROM DEPOFIS DF WITH (NOLOCK)
               LEFT JOIN DEPOFIS TF WITH (NOLOCK) ON TF.DEPOFISID=DF.URUNFISID
               LEFT JOIN DEPO GD WITH (NOLOCK) ON GD.DEPOID=DF.GDEPOID
               LEFT JOIN DEPO CD WITH (NOLOCK) ON CD.DEPOID=TF.CDEPOID
               WHERE DF.FIRMAID=@F AND DF.ISLEM='URETIM' AND " + SilKosul("DF", durum) + @"
                 AND DF.TARIH >= @T1 AND DF.TARIH < @T2
               ORDER BY DF.DEPOFISID DESC",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        foreach (DataRow r in dt.Rows)
        {
            var fis = new UretimFisi
            {
                DepoFisId = DrUzanti.Tam(r, "DEPOFISID", 0),
                TuketimFisId = DrUzanti.Tam(r, "URUNFISID", 0)
            };
            // A NULL slip date falls back to today.
            fis.Tarih = r["TARIH"] is DateTime tarih ? tarih : DateTime.Today;
            fis.Eno = DrUzanti.Str(r, "ENO", "");
            fis.Aciklama = DrUzanti.Str(r, "ACIKLAMA", "");
            fis.GSubeId = DrUzanti.Tam(r, "GSUBEID", 0);
            fis.GDepoId = DrUzanti.Tam(r, "GDEPOID", 0);
            fis.CSubeId = DrUzanti.Tam(r, "CSUBEID", 0);
            fis.CDepoId = DrUzanti.Tam(r, "CDEPOID", 0);
            fis.TAdet = DrUzanti.Ondalik(r, "TADET", 0m);
            fis.TTutar = DrUzanti.Ondalik(r, "TTUTAR", 0m);
            fis.GDepoAdi = DrUzanti.Str(r, "GDEPOADI", "");
            fis.CDepoAdi = DrUzanti.Str(r, "CDEPOADI", "");
            fis.Mamuller = DrUzanti.Str(r, "MAMULLER", "");
            liste.Add(fis);
        }
        return liste;
    }

    /// <summary>
    /// Reads a production slip's product lines back into editable items. ISLREFID is joined to the
    /// recipe, so a recipe that no longer exists gives an empty name and a multiplier of 1. The
    /// unit comes from the line or defaults to ADET; it is not taken from the stock row.
    /// </summary>
    public static List<UretimKalem> FisSatirlari(int depoFisId)
    {
        var liste = new List<UretimKalem>();
        var kurlar = Kurlar();
        var dt = SpHelper.SorguTablo(
            @"SELECT ISNULL(I.ISLREFID,0) RECETEID, ISNULL(R.RECETEADI,'') RECETEADI, ISNULL(I.STOKID,0) STOKID,
                     ISNULL(S.ADI,'') ADI, ISNULL(NULLIF(I.FBIRIM,''),'ADET') BIRIM, ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SFIYAT1KDV,0) SFIYAT1KDV, ISNULL(S.SATISKDV,0) SATISKDV, ISNULL(S.SDOVIZ1,'TL') SDOVIZ1,
                     ISNULL(R.CARPAN,1) CARPAN, ISNULL(I.FMIKTAR,0) PARTI, ISNULL(I.MIKTAR,0) MIKTAR,
                     ISNULL(I.FBMALIYET,0) RECETEMALIYET
              FROM DEPOFISISL I WITH (NOLOCK)
              LEFT JOIN URETIMRECETE R WITH (NOLOCK) ON R.URETIMRECETEID=I.ISLREFID
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=I.STOKID
              WHERE I.DEPOFISID=@F
              ORDER BY I.DEPOFISISLID",
            ("@F", depoFisId));
        foreach (DataRow r in dt.Rows)
        {
            // A missing or non-positive multiplier becomes 1, which keeps the division below safe.
            decimal okunanCarpan = DrUzanti.Ondalik(r, "CARPAN", 0m);
            decimal carpan = okunanCarpan > 0m ? okunanCarpan : 1m;
            decimal parti = DrUzanti.Ondalik(r, "PARTI", 0m);
            // When FMIKTAR is empty, the batch count is derived from quantity. Example: MIKTAR 12
            // with CARPAN 4 gives 3.
            if (parti <= 0m)
                parti = DrUzanti.Ondalik(r, "MIKTAR", 0m) / carpan;
            liste.Add(new UretimKalem
            {
                ReceteId = DrUzanti.Tam(r, "RECETEID", 0),
                ReceteAdi = DrUzanti.Str(r, "RECETEADI", ""),
                MamulStokId = DrUzanti.Tam(r, "STOKID", 0),
                MamulAdi = DrUzanti.Str(r, "ADI", ""),
                Birim = DrUzanti.Str(r, "BIRIM", "ADET"),
                Carpan = carpan,
                Parti = parti,
                ReceteMaliyet = DrUzanti.Ondalik(r, "RECETEMALIYET", 0m),
                SatisFiyat = NetSatisFiyati(r, kurlar)
            });
        }
        return liste;
    }

    /// <summary>
    /// A slip DepoFisId of 0 or less means a new production slip. Consumption quantities come from
    /// the recipes as they are now, read before the transaction opens.
    /// </summary>
    public static int FisKaydet(UretimFisi b, IReadOnlyList<UretimKalem> kalemler)
    {
        var k = Oturum.Kullanici;
        bool yeni = b.DepoFisId <= 0;
        LogIzleme? izleme = yeni ? null : LogServis.Izle("DEPOFIS", "DEPOFISID", b.DepoFisId);

        // One row per recipe line per item. Rows are not merged, so a material used by two items
        // produces two rows. Example: Parti 3, Tuketim 2 and BirimMaliyet 5 give quantity 6 at
        // cost 30.
        var tuketimler = new List<(int StokId, string Birim, decimal Miktar, decimal BirimMaliyet, int MamulStokId)>();
        foreach (var kalem in kalemler)
        {
            foreach (var satir in ReceteSatirlari(kalem.ReceteId))
            {
                if (satir.StokId > 0 && satir.Tuketim > 0m)
                    tuketimler.Add((satir.StokId, satir.Birim, satir.Tuketim * kalem.Parti, satir.BirimMaliyet, kalem.MamulStokId));
            }
        }

        // The production header holds the product totals. The consumption header holds tAdet and
        // tTutar.
        decimal mamulAdet = kalemler.Sum(x => x.Miktar);
        decimal mamulTutar = kalemler.Sum(x => x.Toplam);
        decimal tAdet = tuketimler.Sum(x => x.Miktar);
        decimal tTutar = tuketimler.Sum(x => x.Miktar * x.BirimMaliyet);
        int uretimId = b.DepoFisId;

        // Captures uretimId by reference. It must be called only after the production header
        // statement has set that variable, so @URETIM carries the real id.
        void TuketimParam(SqlCommand t)
        {
            t.Parameters.AddWithValue("@FIRMA", k.FirmaId);
            t.Parameters.AddWithValue("@TARIH", b.Tarih.Date);
            t.Parameters.AddWithValue("@ENO", b.Eno);
            t.Parameters.AddWithValue("@ACIK", TuketimAciklama + (b.Eno.Length > 0 ? " " + b.Eno : ""));
            t.Parameters.AddWithValue("@URETIM", uretimId);
            t.Parameters.AddWithValue("@CSUBE", b.CSubeId);
            t.Parameters.AddWithValue("@CDEPO", b.CDepoId);
            t.Parameters.AddWithValue("@TADET", (double)tAdet);
            t.Parameters.AddWithValue("@TTUTAR", (double)tTutar);
            t.Parameters.AddWithValue("@USER", k.NovaUserId);
        }

        int tuketimId = b.TuketimFisId;
        using var con = DbBaglanti.Ac(Oturum.Dize);
        using var tran = con.BeginTransaction();
        try
        {
            // The update can only change a row whose ISLEM is 'URETIM'. SUBEID is set to the
            // receiving branch.
            var cmd = new SqlCommand(yeni
                ? @"INSERT INTO DEPOFIS (FIRMAID, SUBEID, TARIH, GERCEKTARIH, ISLEM, ENO, ACIKLAMA,
                                         GSUBEID, GDEPOID, TADET, TTUTAR, DEPOFISUUID, USERID, ADD_DATE, ADD_USERID, SIL)
                    VALUES (@FIRMA, @GSUBE, @TARIH, @TARIH, 'URETIM', @ENO, @ACIK,
                            @GSUBE, @GDEPO, @TADET, @TTUTAR, NEWID(), @USER, GETDATE(), @USER, 0);
                    SELECT CAST(SCOPE_IDENTITY() AS INT)"
                : @"UPDATE DEPOFIS SET TARIH=@TARIH, GERCEKTARIH=@TARIH, ENO=@ENO, ACIKLAMA=@ACIK,
                           SUBEID=@GSUBE, GSUBEID=@GSUBE, GDEPOID=@GDEPO, TADET=@TADET, TTUTAR=@TTUTAR,
                           EDIT_DATE=GETDATE(), EDIT_USERID=@USER
                    WHERE DEPOFISID=@ID AND FIRMAID=@FIRMA AND ISLEM='URETIM';
                    SELECT @ID", con, tran);
            cmd.Parameters.AddWithValue("@ID", b.DepoFisId);
            cmd.Parameters.AddWithValue("@FIRMA", k.FirmaId);
            cmd.Parameters.AddWithValue("@TARIH", b.Tarih.Date);
            cmd.Parameters.AddWithValue("@ENO", b.Eno);
            cmd.Parameters.AddWithValue("@ACIK", b.Aciklama);
            cmd.Parameters.AddWithValue("@GSUBE", b.GSubeId);
            cmd.Parameters.AddWithValue("@GDEPO", b.GDepoId);
            cmd.Parameters.AddWithValue("@TADET", (double)mamulAdet);
            cmd.Parameters.AddWithValue("@TTUTAR", (double)mamulTutar);
            cmd.Parameters.AddWithValue("@USER", k.NovaUserId);
            uretimId = Convert.ToInt32(cmd.ExecuteScalar());

            // The consumption slip is created the first time, pointing back at the production slip
            // through URUNFISID.
            if (tuketimId <= 0)
            {
                var ekle = new SqlCommand(
                    @"INSERT INTO DEPOFIS (FIRMAID, SUBEID, TARIH, GERCEKTARIH, ISLEM, ENO, ACIKLAMA, URUNFISID,
                                           CSUBEID, CDEPOID, TADET, TTUTAR, DEPOFISUUID, USERID, ADD_DATE, ADD_USERID, SIL)
                      VALUES (@FIRMA, @CSUBE, @TARIH, @TARIH, 'TUKETIM', @ENO, @ACIK, @URETIM,
                              @CSUBE, @CDEPO, @TADET, @TTUTAR, NEWID(), @USER, GETDATE(), @USER, 0);
                      SELECT CAST(SCOPE_IDENTITY() AS INT)", con, tran);
                TuketimParam(ekle);
                tuketimId = Convert.ToInt32(ekle.ExecuteScalar());
            }
            else
            {
                // Updating also sets SIL back to 0, so a soft-deleted consumption slip is brought
                // back by the save.
                var guncelle = new SqlCommand(
                    @"UPDATE DEPOFIS SET TARIH=@TARIH, GERCEKTARIH=@TARIH, ENO=@ENO, ACIKLAMA=@ACIK, URUNFISID=@URETIM,
                             SUBEID=@CSUBE, CSUBEID=@CSUBE, CDEPOID=@CDEPO, TADET=@TADET, TTUTAR=@TTUTAR,
                             SIL=0, EDIT_DATE=GETDATE(), EDIT_USERID=@USER
                      WHERE DEPOFISID=@TID AND FIRMAID=@FIRMA", con, tran);
                TuketimParam(guncelle);
                guncelle.Parameters.AddWithValue("@TID", tuketimId);
                guncelle.ExecuteNonQuery();
            }

            // Completes the two-way link. The production id has to exist before the consumption
            // insert, and the consumption id only exists after it, so this step comes last.
            var bagla = new SqlCommand("UPDATE DEPOFIS SET URUNFISID=@T WHERE DEPOFISID=@U", con, tran);
            bagla.Parameters.Add(new SqlParameter("@T", tuketimId));
            bagla.Parameters.Add(new SqlParameter("@U", uretimId));
            bagla.ExecuteNonQuery();

            // Clears the lines of both slips so they can be rewritten from the current items and
            // recipes.
            var sil = new SqlCommand("DELETE FROM DEPOFISISL WHERE DEPOFISID IN (@U, @T)", con, tran);
            sil.Parameters.Add(new SqlParameter("@T", tuketimId));
            sil.Parameters.Add(new SqlParameter("@U", uretimId));
            sil.ExecuteNonQuery();

            // The user's code, cut to 15 characters, is stored on every line.
            string yetkili = Kes(k.Kodu ?? "", 15);
            foreach (var kalem in kalemler)
            {
                // Product line: ISLREFID holds the recipe id and FMIKTAR holds the batch count,
                // which FisSatirlari reads back. FBMALIYET holds the recipe cost.
                SatirYaz(con, tran, uretimId, kalem.MamulStokId, kalem.ReceteId, kalem.Miktar, kalem.Parti,
                    kalem.Birim, kalem.BirimMaliyet, kalem.ReceteMaliyet, 0, Kes(kalem.ReceteAdi, 50), yetkili);
            }
            foreach (var t in tuketimler)
            {
                // Consumption line: ISLREFID holds the product's stock id and TEMPITSID holds the
                // production slip id. The quantity fills both MIKTAR and FMIKTAR, and the unit
                // cost fills both price fields.
                SatirYaz(con, tran, tuketimId, t.StokId, t.MamulStokId, t.Miktar, t.Miktar,
                    t.Birim, t.BirimMaliyet, t.BirimMaliyet, uretimId, "Üretim ile Tüketim", yetkili);
            }
            tran.Commit();
        }
        catch
        {
            tran.Rollback();
            throw;
        }

        // New slips log the slip number and both totals; edits use the tracker.
        if (yeni)
            LogServis.Ekle("DEPOFIS", uretimId, $"Üretim Fişi Eklendi \\ {b.Eno} \\ {mamulAdet:N2} mamul \\ {tAdet:N2} hammadde");
        else
            izleme!.DuzeltLogla(null);
        return uretimId;
    }

    /// <summary>
    /// Inserts one DEPOFISISL row on the caller's connection and transaction. bFiyat is written to
    /// BFIYAT, FBFIYAT and BMALIYET, while fbMaliyet goes to FBMALIYET alone.
    /// </summary>
    private static void SatirYaz(SqlConnection con, SqlTransaction tran, int fisId, int stokId, int islRefId,
        decimal miktar, decimal fMiktar, string birim, decimal bFiyat, decimal fbMaliyet, int tempItsId,
        string aciklama, string yetkili)
    {
        var cmd = new SqlCommand(
            @"INSERT INTO DEPOFISISL (DEPOFISID, STOKID, ISLREFID, TEMPITSID, MIKTAR, FMIKTAR, FBIRIM,
                                      BFIYAT, FBFIYAT, FBMALIYET, BMALIYET, YETKILI, ACIKLAMA)
              VALUES (@FIS, @STOK, @REF, @TEMP, @MIKTAR, @FMIKTAR, @BIRIM,
                      @BFIYAT, @BFIYAT, @FBMAL, @BFIYAT, @YETKILI, @ACIK)", con, tran);
        cmd.Parameters.AddWithValue("@FIS", fisId);
        cmd.Parameters.AddWithValue("@STOK", stokId);
        cmd.Parameters.AddWithValue("@REF", islRefId);
        // A tempItsId of 0 or less is stored as NULL, as on production lines.
        cmd.Parameters.AddWithValue("@TEMP", tempItsId > 0 ? tempItsId : DBNull.Value);
        cmd.Parameters.AddWithValue("@MIKTAR", (double)miktar);
        cmd.Parameters.AddWithValue("@FMIKTAR", (double)fMiktar);
        // An empty unit is stored as ADET.
        cmd.Parameters.AddWithValue("@BIRIM", birim.Length > 0 ? birim : "ADET");
        cmd.Parameters.AddWithValue("@BFIYAT", (double)bFiyat);
        cmd.Parameters.AddWithValue("@FBMAL", (double)fbMaliyet);
        cmd.Parameters.AddWithValue("@YETKILI", yetkili);
        cmd.Parameters.AddWithValue("@ACIK", aciklama);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Soft-deletes the production slip and its linked consumption slip in one statement. The
    /// second match also requires ISLEM='TUKETIM'. Lines stay in place; the readers that check SIL
    /// drop deleted slips.
    /// </summary>
    public static void FisSil(UretimFisi b)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            @"UPDATE DEPOFIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE FIRMAID=@F AND (DEPOFISID=@ID OR (DEPOFISID=@T AND ISLEM='TUKETIM'))",
            ("@ID", b.DepoFisId), ("@T", b.TuketimFisId), ("@F", k.FirmaId), ("@U", k.NovaUserId));
        // The log text uses the slip number, or "ID:" plus the id when there is none, followed by
        // the product list.
        LogServis.Sil("DEPOFIS", b.DepoFisId,
            "Üretim Fişi Silindi \\ " + (b.Eno.Length > 0 ? b.Eno : "ID:" + b.DepoFisId) + " \\ " + b.Mamuller);
    }

    /// <summary>
    /// Builds a report for production slips in the range, counting both end dates in full. Only
    /// non-deleted slips are included. A depot id of 0 means any receiving depot.
    /// </summary>
    public static UretimAnalizi Analiz(DateTime t1, DateTime t2, int mamulDepoId)
    {
        var analiz = new UretimAnalizi();
        var kurlar = Kurlar();
        // One parameter set is shared by the product query and the material query, so both apply
        // the same filter.
        var prm = new (string, object)[]
        {
            ("@F", FirmaId),
            ("@T1", t1.Date),
            ("@T2", t2.Date.AddDays(1)),
            ("@D", mamulDepoId)
        };

        // FIREMAL is the current total fire cost of the recipe referenced by each line. It
        // reflects today's recipe, not the costs at production time.
        var dt = SpHelper.SorguTablo(
            @"SELECT DF.DEPOFISID, CAST(DF.TARIH AS DATE) GUN, ISNULL(I.STOKID,0) STOKID, ISNULL(S.ADI,'') ADI,
                      ISNULL(NULLIF(I.FBIRIM,''), ISNULL(S.BIRIM,'ADET')) BIRIM, ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SFIYAT1KDV,0) SFIYAT1KDV, ISNULL(S.SATISKDV,0) SATISKDV, ISNULL(S.SDOVIZ1,'TL') SDOVIZ1,
                      ISNULL(I.MIKTAR,0) MIKTAR, ISNULL(I.FMIKTAR,0) PARTI, ISNULL(I.BFIYAT,0) BFIYAT,
                      ISNULL((SELECT SUM(ISNULL(D.FIREMALIYET,0)) FROM RECETEDETAY D WITH (NOLOCK)
                              WHERE D.URETIMRECETEID=I.ISLREFID),0) FIREMAL
               FROM DEPOFIS DF WITH (NOLOCK)
               INNER JOIN DEPOFISISL I WITH (NOLOCK) ON I.DEPOFISID=DF.DEPOFISID
               LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=I.STOKID
               WHERE DF.FIRMAID=@F AND DF.ISLEM='URETIM' AND ISNULL(DF.SIL,0)=0
              AND DF.TARIH >= @T1 AND DF.TARIH < @T2 AND (@D=0 OR DF.GDEPOID=@D)", prm);

        // Per product: running totals, plus the distinct slips it appeared on.
        var mamuller = new Dictionary<int, UretimAnalizMamul>();
        var mamulFisleri = new Dictionary<int, HashSet<int>>();
        // Sorted by date, so the daily list comes out in chronological order.
        var gunluk = new SortedDictionary<DateTime, (decimal, decimal)>();
        var fisler = new HashSet<int>();

        foreach (DataRow r in dt.Rows)
        {
            int stokId = DrUzanti.Tam(r, "STOKID", 0);
            if (!mamuller.TryGetValue(stokId, out var mamul))
            {
                mamul = new UretimAnalizMamul
                {
                    StokId = stokId,
                    Adi = DrUzanti.Str(r, "ADI", ""),
                    Birim = DrUzanti.Str(r, "BIRIM", ""),
                    SatisFiyat = NetSatisFiyati(r, kurlar)
                };
                mamuller[stokId] = mamul;
                mamulFisleri[stokId] = new HashSet<int>();
            }
            decimal miktar = DrUzanti.Ondalik(r, "MIKTAR", 0m);
            // Cost is the line quantity times its stored unit cost, BFIYAT.
            decimal maliyet = miktar * DrUzanti.Ondalik(r, "BFIYAT", 0m);
            mamul.Miktar += miktar;
            mamul.Maliyet += maliyet;
            // Fire cost scales with batch count. Example: Parti 3 with a recipe fire cost of 1.5
            // adds 4.5.
            mamul.FireMaliyet += DrUzanti.Ondalik(r, "PARTI", 0m) * DrUzanti.Ondalik(r, "FIREMAL", 0m);

            // The HashSets count each slip once, even when it has several lines.
            int fisId = DrUzanti.Tam(r, "DEPOFISID", 0);
            mamulFisleri[stokId].Add(fisId);
            fisler.Add(fisId);

            // A NULL day falls back to the start date.
            DateTime gun = r["GUN"] is DateTime g ? g.Date : t1.Date;
            // When the day is new, onceki stays (0, 0), so the first row starts the totals.
            gunluk.TryGetValue(gun, out var onceki);
            // Per day: quantity produced and its cost, as UretimAnalizi.Gunluk declares them.
            gunluk[gun] = (onceki.Item1 + miktar, onceki.Item2 + maliyet);
        }

        foreach (var (stokId, mamul) in mamuller)
            mamul.FisSayisi = mamulFisleri[stokId].Count;

        analiz.FisSayisi = fisler.Count;
        // Products are sorted by total cost, highest first.
        analiz.Mamuller = mamuller.Values.OrderByDescending(m => m.Maliyet).ToList();
        analiz.Gunluk = gunluk.Select(x => (x.Key, x.Value.Item1, x.Value.Item2)).ToList();

        // Materials are reached through the production slip's URUNFISID, and only non-deleted
        // TUKETIM slips count. Date and depot filters therefore apply to the production slip. The
        // unit is the largest non-empty line unit, then the stock unit, then ADET.
        var hammaddeler = SpHelper.SorguTablo(
            @"SELECT ISNULL(I.STOKID,0) STOKID, ISNULL(S.ADI,'') ADI,
                      ISNULL(MAX(NULLIF(I.FBIRIM,'')), ISNULL(MAX(S.BIRIM),'ADET')) BIRIM,
                      SUM(ISNULL(I.MIKTAR,0)) MIKTAR, SUM(ISNULL(I.MIKTAR,0) * ISNULL(I.BFIYAT,0)) MALIYET
               FROM DEPOFIS DF WITH (NOLOCK)
               INNER JOIN DEPOFIS TF WITH (NOLOCK) ON TF.DEPOFISID=DF.URUNFISID AND TF.ISLEM='TUKETIM' AND ISNULL(TF.SIL,0)=0
               INNER JOIN DEPOFISISL I WITH (NOLOCK) ON I.DEPOFISID=TF.DEPOFISID
               LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=I.STOKID
               WHERE DF.FIRMAID=@F AND DF.ISLEM='URETIM' AND ISNULL(DF.SIL,0)=0
              AND DF.TARIH >= @T1 AND DF.TARIH < @T2 AND (@D=0 OR DF.GDEPOID=@D)
               GROUP BY I.STOKID, S.ADI
               ORDER BY MALIYET DESC", prm);
        foreach (DataRow r in hammaddeler.Rows)
        {
            analiz.Hammaddeler.Add(new UretimAnalizHammadde
            {
                StokId = DrUzanti.Tam(r, "STOKID", 0),
                Adi = DrUzanti.Str(r, "ADI", ""),
                Birim = DrUzanti.Str(r, "BIRIM", ""),
                Miktar = DrUzanti.Ondalik(r, "MIKTAR", 0m),
                Maliyet = DrUzanti.Ondalik(r, "MALIYET", 0m)
            });
        }
        return analiz;
    }

    /// <summary>
    /// Returns an empty string for null. Otherwise it returns at most the first n characters.
    /// </summary>
    private static string Kes(string s, int n)
    {
        if (s == null)
            return "";
        return s.Length <= n ? s : s.Substring(0, n);
    }
}
