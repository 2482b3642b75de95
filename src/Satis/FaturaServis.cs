/*
 * Reads and writes sales and purchase invoices in a SQL Server database, together with the lookups
 * an invoice form needs: document types, branches, warehouses, accounts, stock items,
 * tax-exemption codes and price history. Reads go through SpHelper, and every invoice, account and
 * stock query is limited to the current user's FirmaId from Oturum.Kullanici. Ekle and Guncelle
 * open one connection and one transaction on Oturum.Dize. They write the header, then the lines,
 * the extra tax rows, the waybill rows and the detail row, in that order, and log only after
 * commit. The lookup lists that rarely change are held in a static dictionary, keyed by connection
 * string, through Sabit.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Has no instance state; the only shared mutable state is the lookup cache below, and every other
/// method works only from its arguments and the current session.
/// </summary>
public static class FaturaServis
{
    /// <summary>
    /// FISTURID codes exposed to other classes; 53 and 54 also appear in IadeFisTurleri.
    /// </summary>
    public static readonly int[] StokFisTurleri = new int[] { 51, 52, 53, 54 };

    /// <summary>
    /// FISTURID codes exposed to other classes; 54 and 64 here are also in SatisTurleri, so one
    /// code can match both lists.
    /// </summary>
    public static readonly int[] IadeFisTurleri = new int[] { 53, 54, 63, 64 };

    /// <summary>
    /// Read by SatisTuru and FisTurler; together with AlisTurleri it forms the full set FisTurler
    /// loads when no direction is given.
    /// </summary>
    private static readonly int[] SatisTurleri = new int[] { 50, 52, 54, 62, 64 };

    /// <summary>
    /// The counterpart list to SatisTurleri; the two arrays share no value.
    /// </summary>
    private static readonly int[] AlisTurleri = new int[] { 51, 53, 61, 63 };

    /// <summary>
    /// Maps "connection string|key" to a boxed List&lt;T&gt;; every access locks on the dictionary
    /// itself, and no method in this class removes an entry, so a cached list lasts for the process
    /// lifetime.
    /// </summary>
    private static readonly Dictionary<string, object> _sabitOnbellek = new Dictionary<string, object>();

    /// <summary>
    /// Turns a KayitDurum into a predicate on FATURA.SIL, with NULL counted as 0. Aktif matches 0,
    /// Pasif matches -1, and any other value matches every state except 0 and -1, such as the -2
    /// that Sil writes.
    /// </summary>
    private static string SilKosul(KayitDurum durum)
    {
        return (durum == KayitDurum.Aktif) ? "ISNULL(FATURA.SIL,0)=0" : ((durum != KayitDurum.Pasif) ? "ISNULL(FATURA.SIL,0) NOT IN (0,-1)" : "ISNULL(FATURA.SIL,0)=-1");
    }

    /// <summary>
    /// Returns at most 500 headers in the date range, newest first. The whole filter goes to
    /// MOBIL_FATURA as one text parameter, so firm, document types, deletion state and dates are
    /// all spelled into that string.
    /// </summary>
    public static List<FaturaBaslik> Listele(bool? satis, DateTime t1, DateTime t2, KayitDurum durum = KayitDurum.Aktif)
    {
        Kullanici kullanici = Oturum.Kullanici;
        // satis null lists every code in the first literal; true and false pick the two shorter
        // literals; these literals are independent of the SatisTurleri/AlisTurleri arrays.
        string value = ((!satis.HasValue) ? "50,51,52,53,54,61,62,63,64,65,66,67" : (satis.GetValueOrDefault() ? "50,52,53,62,63" : "51,54,61,64"));
        // Both dates are cut to yyyy-MM-dd. The upper bound is the start of the day after t2, so
        // rows on t2 at any time are included; with t1 equal to t2 the range is exactly that one
        // day.
        string parametre = $"AND FATURA.FIRMAID={kullanici.FirmaId} AND FISTURID IN({value}) AND {SilKosul(durum)} AND FATURA.TARIH>='{t1:yyyy-MM-dd}' AND FATURA.TARIH<DATEADD(day,1,'{t2:yyyy-MM-dd}')" + " ORDER BY FATURA.TARIH DESC";
        List<FaturaBaslik> list = new List<FaturaBaslik>();
        // @LIMIT caps the procedure at 500 rows before any in-memory sorting happens.
        foreach (DataRow row in SpHelper.SpTablo("MOBIL_FATURA", ("@LIMIT", "500"), ("@PARAMETRE", parametre)).Rows)
        {
            list.Add(OkuBaslik(row));
        }

        // Sorts again in memory, with FatId as the tie-breaker, so invoices with the same date
        // have a fixed order, the higher id first.
        return (from f in list
                orderby f.Tarih descending, f.FatId descending
                select f).ToList();
    }

    /// <summary>
    /// Looks up one header by id, limited to the current firm; an id that belongs to another firm
    /// or does not exist both give null.
    /// </summary>
    public static FaturaBaslik? Getir(int fatId)
    {
        Kullanici kullanici = Oturum.Kullanici;
        string parametre = $"AND FATURA.FIRMAID={kullanici.FirmaId} AND FATURA.FATID={fatId}";
        DataTable dataTable = SpHelper.SpTablo("MOBIL_FATURA", ("@LIMIT", "1"), ("@PARAMETRE", parametre));
        return (dataTable.Rows.Count == 0) ? null : OkuBaslik(dataTable.Rows[0]);
    }

    /// <summary>
    /// Maps one MOBIL_FATURA row to a FaturaBaslik; nullable dates go through Tarih, so a missing
    /// column and a NULL value are treated alike.
    /// </summary>
    private static FaturaBaslik OkuBaslik(DataRow r)
    {
        // A missing or NULL TARIH becomes today, so Tarih on the header is never null.
        DateTime? dateTime = Tarih(r, "TARIH");
        DateTime value = dateTime ?? DateTime.Today;
        // VADE falls back to TARIH, then to today; with VADE NULL and TARIH set, Vade equals the
        // invoice date.
        dateTime = Tarih(r, "VADE");
        FaturaBaslik faturaBaslik = new FaturaBaslik
        {
            FatId = r.Tam("FATID"),
            Tur = r.Tam("TUR"),
            FatNo = r.Str("FATNO"),
            Tarih = value,
            Vade = (dateTime ?? Tarih(r, "TARIH")) ?? DateTime.Today,
            FisTurId = r.Tam("FISTURID"),
            FisTurAdi = r.Str("FISTURADI"),
            HesapId = r.Tam("FISHESAPID"),
            Unvani = r.Str("UNVANI"),
            Adres1 = r.Str("ADRES1"),
            Adres2 = r.Str("ADRES2"),
            Vd = r.Str("VD"),
            VdNo = Vkn.Temizle(r.Str("VDNO")),
            Aciklama = r.Str("ACIKLAMA"),
            Doviz = r.Str("DOVIZ", "TL"),
            Kur = r.Ondalik("KUR", 1m),
            NToplam = r.Ondalik("NTOPLAM"),
            Kdv = r.Ondalik("KDV"),
            GToplam = r.Ondalik("GTOPLAM"),
            EFatNo = r.Str("EFATNO"),
            EDevletDurum = r.Tam("EDEVLETDURUM")
        };
        // EFATTURU and EFATURADURUM stay null when the column is DBNull, so "not set" is kept
        // apart from 0; DetayBilgileriGuncelle writes a null back as DBNull.
        int? efatTuru = ((r["EFATTURU"] != DBNull.Value) ? new int?(r.Tam("EFATTURU")) : null);
        faturaBaslik.EfatTuru = efatTuru;
        int? efaturaDurum = ((r["EFATURADURUM"] != DBNull.Value) ? new int?(r.Tam("EFATURADURUM")) : null);
        faturaBaslik.EfaturaDurum = efaturaDurum;
        faturaBaslik.Telefon = r.Str("TEL");
        faturaBaslik.Faks = r.Str("FAX");
        faturaBaslik.Email = r.Str("EMAIL");
        faturaBaslik.SubeId = r.Tam("SUBEID");
        faturaBaslik.DepoId = r.Tam("DEPOID");
        faturaBaslik.ProjeId = r.Tam("PROJEID");
        faturaBaslik.MasMerId = r.Tam("MASMERID");
        faturaBaslik.KdvSizlikKodu = r.Str("KDVSIZLIKKODU");
        faturaBaslik.KdvAciklama = r.Str("KDVACIKLAMA");
        faturaBaslik.Ind1 = r.Ondalik("IND1");
        faturaBaslik.Ind2 = r.Ondalik("IND2");
        faturaBaslik.Ind3 = r.Ondalik("IND3");
        faturaBaslik.IndOran1 = r.Ondalik("INDORAN1");
        faturaBaslik.IndOran2 = r.Ondalik("INDORAN2");
        faturaBaslik.IndOran3 = r.Ondalik("INDORAN3");
        faturaBaslik.Ek1 = r.Ondalik("EK1");
        faturaBaslik.Ek2 = r.Ondalik("EK2");
        faturaBaslik.Ek3 = r.Ondalik("EK3");
        faturaBaslik.EkOran1 = r.Ondalik("EKORAN1");
        faturaBaslik.EkOran2 = r.Ondalik("EKORAN2");
        faturaBaslik.EkOran3 = r.Ondalik("EKORAN3");
        // The two return references are stored in the SIPARISNO/SIPARISTARIHI and YEVNO/YEVMTARIH
        // columns; SindDuzelt and Guncelle write them back to the same columns.
        faturaBaslik.Iade1No = r.Str("SIPARISNO");
        faturaBaslik.Iade1Tarihi = Tarih(r, "SIPARISTARIHI");
        faturaBaslik.Iade2No = r.Str("YEVNO");
        faturaBaslik.Iade2Tarihi = Tarih(r, "YEVMTARIH");
        faturaBaslik.IrsaliyeNo = r.Str("IRSALIYENO");
        faturaBaslik.IrsaliyeTarihi = Tarih(r, "IRSALIYETARIHI");
        faturaBaslik.FisAciklama = r.Str("FISACIKLAMA");
        faturaBaslik.IptalAciklama = r.Str("FIPTALACIKLAMA");
        // ACIKLAMA2 is read only if the result set has that column, otherwise Firma is an empty
        // string.
        faturaBaslik.Firma = (r.Table.Columns.Contains("ACIKLAMA2") ? r.Str("ACIKLAMA2") : "");
        faturaBaslik.VergiToplam = r.Ondalik("VERGITOPLAM");
        faturaBaslik.OdemeHesapId = r.Tam("ODEMEHESAPID");
        faturaBaslik.OdenenTutar = r.Ondalik("ODENENTUTAR");
        return faturaBaslik;
    }

    /// <summary>
    /// Loads the lines of one invoice with the stock name, the account name and the stock's current
    /// sale price data joined in. Both joins are LEFT and limited to the firm, so a line with no
    /// matching stock or account still comes back.
    /// </summary>
    public static List<FaturaKalem> Satirlar(int fatId)
    {
        Kullanici kullanici = Oturum.Kullanici;
        List<FaturaKalem> list = new List<FaturaKalem>();
        // ISNULL(FI.SIL,0)=0 hides lines that Guncelle or Sil marked -2. Ordering by SATIRNO
        // follows the numbering SatirlariYaz assigns, with FATISLID breaking ties.
        DataTable dataTable = SpHelper.SorguTablo("SELECT FI.*, S.ADI AS STOKADI, H.ACIKLAMA AS HESAPADI,\r\n                     S.SFIYAT1 AS SSFIYAT1, S.SFIYAT1KDV AS SSFIYAT1KDV, S.SATISKDV AS SSATISKDV\r\n              FROM FATISL FI WITH (NOLOCK)\r\n              LEFT JOIN STOK S WITH (NOLOCK) ON FI.STOKID = S.STOKID AND S.FIRMAID = @FIRMAID\r\n              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON FI.HESAPID = H.HESAPID AND H.FIRMAID = @FIRMAID\r\n              WHERE FI.FATID = @FATID AND ISNULL(FI.SIL,0)=0\r\n              ORDER BY FI.SATIRNO, FI.FATISLID", ("@FATID", fatId), ("@FIRMAID", kullanici.FirmaId));
        foreach (DataRow row in dataTable.Rows)
        {
            // Adi uses the stock name when non-empty, else the account name, which covers service
            // lines that have no stock. KdvDahil is true only for "EVET" after trimming, ignoring
            // case, matching what SatirlariYaz writes. SatisFiyati and its flags come from the
            // current STOK row, not from the saved line.
            list.Add(new FaturaKalem
            {
                StokId = row.Tam("STOKID"),
                HesapId = row.Tam("HESAPID"),
                Adi = ((row.Str("STOKADI").Length > 0) ? row.Str("STOKADI") : row.Str("HESAPADI")),
                Barkod = row.Str("BARKOD"),
                Kodu = row.Str("KODU"),
                Adet = row.Ondalik("ADET"),
                BFiyat = row.Ondalik("BFIYAT"),
                KdvOran = row.Ondalik("KDV"),
                OtvOran = row.Ondalik("OTV"),
                OivOran = row.Ondalik("OIV"),
                KdvDahil = row.Str("KDVDAHIL").Trim().Equals("EVET", StringComparison.OrdinalIgnoreCase),
                Birim = row.Str("FBIRIM", "ADET"),
                SatirInd1 = row.Ondalik("SATIRIND"),
                SatirInd2 = row.Ondalik("SATIRIND2"),
                SatirInd3 = row.Ondalik("SATIRIND3"),
                Aciklama = row.Str("ACIKLAMA"),
                SatisFiyati = row.Ondalik("SSFIYAT1"),
                SatisFiyatiKdvDahil = row.Bool("SSFIYAT1KDV"),
                SatisKdvOran = row.Ondalik("SSATISKDV"),
                TevOran = row.Str("TEVORAN"),
                TevKanunKodu = row.Str("TEVKANUNKODU"),
                TevKanunAciklama = row.Str("TEVKANUNACIKLAMA"),
                KdvSizlikKodu = row.Str("KDVSIZLIKKODU"),
                KdvMuafAciklama = row.Str("KDVACIKLAMA")
            });
        }

        // An invoice with no active lines returns an empty list, not null.
        return list;
    }

    /// <summary>
    /// True for 61, 62, 63 and 64 inclusive; for example 60 and 65 are false.
    /// </summary>
    public static bool HizmetTuru(int fisTurId)
    {
        return fisTurId >= 61 && fisTurId <= 64;
    }

    /// <summary>
    /// Membership test against SatisTurleri only; for example 53 returns false.
    /// </summary>
    public static bool SatisTuru(int fisTurId)
    {
        return SatisTurleri.Contains(fisTurId);
    }

    /// <summary>
    /// Read-through cache for lookup lists. Lookup and store each take the lock, but uret runs
    /// outside it, so two threads may both build the list and the last store wins. An empty result
    /// is not stored, so the next call queries again. Each caller gets a new List&lt;T&gt;, so
    /// changing the returned list never changes the cached one.
    /// </summary>
    private static List<T> Sabit<T>(string anahtar, Func<List<T>> uret)
    {
        // The connection string is part of the key, so two databases opened in the same process
        // keep separate lists.
        string text = Oturum.Dize + "|" + anahtar;
        lock (_sabitOnbellek)
        {
            if (_sabitOnbellek.TryGetValue(text, out object? value))
            {
                // The cast assumes a key is always used with the same element type; reusing a key
                // for a different T would throw InvalidCastException here.
                return new List<T>((List<T>)value);
            }
        }

        List<T> list = uret();
        if (list.Count > 0)
        {
            lock (_sabitOnbellek)
            {
                _sabitOnbellek[text] = list;
            }
        }

        return new List<T>(list);
    }

    /// <summary>
    /// Loads the document types for one direction. The id list is part of the cache key, so satis
    /// true caches under "FISTUR_50,52,54,62,64" and satis null under the key of all nine ids.
    /// </summary>
    public static List<FisTur> FisTurler(bool? satis)
    {
        int[] ids = ((!satis.HasValue) ? SatisTurleri.Concat(AlisTurleri).ToArray() : (satis.GetValueOrDefault() ? SatisTurleri : AlisTurleri));
        return Sabit("FISTUR_" + string.Join(',', ids), delegate
        {
            List<FisTur> list = new List<FisTur>();
            // The id list is built from the constant arrays, so the filter text holds only those
            // integers; @LIMIT 100 is above the nine possible ids.
            DataTable dataTable = SpHelper.SpTablo("MOBIL_FISTUR", ("@LIMIT", "100"), ("@PARAMETRE", "AND FISTURID IN (" + string.Join(',', ids) + ")"));
            foreach (DataRow row in dataTable.Rows)
            {
                list.Add(new FisTur(row.Tam("FISTURID"), row.Str("FISTURADI")));
            }

            // Sorted by Id so combo boxes list the types in numeric order whatever order the
            // procedure returns.
            return (from f in list
                    orderby f.Id
                    select f).ToList();
        });
    }

    /// <summary>
    /// Not cached: each call queries the branches of the current firm that are not deleted, ordered
    /// by id.
    /// </summary>
    public static List<FaturaTanim> Subeler()
    {
        List<FaturaTanim> list = new List<FaturaTanim>();
        foreach (DataRow row in SpHelper.SorguTablo("SELECT SUBEID, ISNULL(SUBEADI,'') SUBEADI FROM SUBELER WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY SUBEID", ("@F", Oturum.Kullanici.FirmaId)).Rows)
        {
            list.Add(new FaturaTanim(row.Tam("SUBEID"), row.Str("SUBEADI")));
        }

        return list;
    }

    /// <summary>
    /// Same shape as Subeler for warehouses, also uncached and ordered by id.
    /// </summary>
    public static List<FaturaTanim> Depolar()
    {
        List<FaturaTanim> list = new List<FaturaTanim>();
        foreach (DataRow row in SpHelper.SorguTablo("SELECT DEPOID, ISNULL(DEPOADI,'') DEPOADI FROM DEPO WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY DEPOID", ("@F", Oturum.Kullanici.FirmaId)).Rows)
        {
            list.Add(new FaturaTanim(row.Tam("DEPOID"), row.Str("DEPOADI")));
        }

        return list;
    }

    /// <summary>
    /// Searches the current-party account types; an empty q returns the first 50 of those accounts.
    /// </summary>
    public static List<FaturaCari> CariAra(string q)
    {
        return HesapAra("AND HESAPTIPID IN (100,102,120,320)", q);
    }

    /// <summary>
    /// Searches every account type except 120 and 320, so 100 and 102 match here as well as in
    /// CariAra.
    /// </summary>
    public static List<FaturaCari> HizmetHesapAra(string q)
    {
        return HesapAra("AND HESAPTIPID NOT IN (120, 320)", q);
    }

    /// <summary>
    /// Fetches one account by id only if it is one of the four CariAra types and belongs to the
    /// current firm; otherwise null.
    /// </summary>
    public static FaturaCari? CariGetir(int hesapId)
    {
        Kullanici kullanici = Oturum.Kullanici;
        string parametre = $"AND HESAPTIPID IN (100,102,120,320) AND FIRMAID={kullanici.FirmaId} AND HESAPID={hesapId}";
        DataTable dataTable = SpHelper.SpTablo("MOBIL_LKMUH_HESAP", ("@LIMIT", "1"), ("@PARAMETRE", parametre));
        if (dataTable.Rows.Count == 0)
        {
            return null;
        }

        DataRow dataRow = dataTable.Rows[0];
        // The title falls back to ACIKLAMA when UNVANI is empty, and the trimmed ACIKLAMA is also
        // passed as the last argument; HesapAra builds its rows the same way.
        return new FaturaCari(dataRow.Tam("HESAPID"), dataRow.Str("KODU"), (dataRow.Str("UNVANI").Length > 0) ? dataRow.Str("UNVANI") : dataRow.Str("ACIKLAMA"), dataRow.Str("ADRES1"), dataRow.Str("ADRES2"), dataRow.Str("VD"), Vkn.Temizle(dataRow.Str("VDNO")), dataRow.Str("DOVIZ", "TL"), dataRow.Str("ACIKLAMA").Trim());
    }

    /// <summary>
    /// Passes an empty search text, so HesapAra adds no LIKE filter and returns up to 50 accounts
    /// of types 100 and 102.
    /// </summary>
    public static List<FaturaCari> KasaBankaHesaplari()
    {
        return HesapAra("AND HESAPTIPID IN (100,102)", "");
    }

    /// <summary>
    /// Shared search behind CariAra, HizmetHesapAra and KasaBankaHesaplari. The type filter is
    /// followed by the firm filter and, for a non-empty cleaned q, a LIKE on code or description;
    /// the procedure returns at most 50 rows.
    /// </summary>
    private static List<FaturaCari> HesapAra(string tipKosul, string q)
    {
        Kullanici kullanici = Oturum.Kullanici;
        string text = tipKosul + $" AND FIRMAID={kullanici.FirmaId}";
        // Temizle doubles quotes and strips % and [ before q is placed inside '%...%'; a q that is
        // only spaces becomes empty and drops the text filter.
        q = Temizle(q);
        if (q.Length > 0)
        {
            text += $" AND (KODU LIKE '%{q}%' OR ACIKLAMA LIKE '%{q}%')";
        }

        List<FaturaCari> list = new List<FaturaCari>();
        DataTable dataTable = SpHelper.SpTablo("MOBIL_LKMUH_HESAP", ("@LIMIT", "50"), ("@PARAMETRE", text));
        foreach (DataRow row in dataTable.Rows)
        {
            list.Add(new FaturaCari(row.Tam("HESAPID"), row.Str("KODU"), (row.Str("UNVANI").Length > 0) ? row.Str("UNVANI") : row.Str("ACIKLAMA"), row.Str("ADRES1"), row.Str("ADRES2"), row.Str("VD"), Vkn.Temizle(row.Str("VDNO")), row.Str("DOVIZ", "TL"), row.Str("ACIKLAMA").Trim()));
        }

        return list;
    }

    /// <summary>
    /// Finds stock items in two passes and adds excise rates. The first pass searches
    /// MOBIL_LKSTOK_FATURA by name or barcode and code. The second finds more ids through the
    /// BARKOD table. The result is capped at 200 and has no duplicate STOKID. With sadeceHammadde,
    /// items whose TURU is "Mamul" are skipped in both passes.
    /// </summary>
    public static List<FaturaStok> StokAra(string q, bool sadeceHammadde = false)
    {
        // Shared row mapper. The unit is FATURABIRIMI when non-empty, else BIRIM. Both KDV rates
        // are read with 20 as the second argument. The OTV and OIV slots start at 0 and are filled
        // in at the end.
        FaturaStok Satir(DataRow r)
        {
            return new FaturaStok(r.Tam("STOKID"), r.Str("ADI"), r.Str("KODU"), r.Str("BARKOD"), (r.Str("FATURABIRIMI").Length > 0) ? r.Str("FATURABIRIMI") : r.Str("BIRIM", "ADET"), r.Ondalik("SATISKDV", 20m), r.Ondalik("ALISKDV", 20m), r.Ondalik("SFIYAT1"), r.Ondalik("SONALISF"), r.Ondalik("MALIYET"), 0m, 0m, r.Bool("SFIYAT1KDV"));
        }

        Kullanici kullanici = Oturum.Kullanici;
        q = Temizle(q);
        // A blank or fully stripped search text returns an empty list without touching the
        // database.
        if (q.Length == 0)
        {
            return new List<FaturaStok>();
        }

        // Only the first 12 characters are searched; a 14-character text such as "ABCDEFGHIJKLMN"
        // is cut to "ABCDEFGHIJKL".
        if (q.Length > 12)
        {
            q = q.Substring(0, 12);
        }

        string text = $"AND FIRMAID={kullanici.FirmaId}";
        // An all-digit text searches BARKOD, anything else searches ADI, and both also match KODU;
        // "869123" hits barcodes, "vida" hits names.
        string value = (q.All(char.IsDigit) ? "BARKOD" : "ADI");
        text += $" AND ({value} LIKE '%{q}%' OR KODU LIKE '%{q}%')";
        List<FaturaStok> list = new List<FaturaStok>();
        // Holds every STOKID already in the list so the barcode pass can skip them.
        HashSet<int> idler = new HashSet<int>();
        DataTable dataTable = SpHelper.SpTablo("MOBIL_LKSTOK_FATURA", ("@PARAMETRE", text));
        foreach (DataRow row in dataTable.Rows)
        {
            // TURU is trimmed and compared ignoring case, so " mamul " is skipped as well.
            if (sadeceHammadde && row.Str("TURU").Trim().Equals("Mamul", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            FaturaStok item = Satir(row);
            list.Add(item);
            idler.Add(item.StokId);
            // Stops after 200 items; the check after each Add keeps the list at exactly 200 when
            // more rows come back.
            if (list.Count >= 200)
            {
                break;
            }
        }

        // The second pass runs only while there is still room under 200.
        if (q.Length > 0 && list.Count < 200)
        {
            // Searches the separate BARKOD table with real parameters for alternate barcodes
            // containing q. DISTINCT TOP 200 limits the ids, and ids the first pass found are
            // dropped.
            List<int> barkodIdler = (from r in SpHelper.SorguTablo("SELECT DISTINCT TOP 200 STOKID FROM BARKOD WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND BARKOD LIKE @Q", ("@F", kullanici.FirmaId), ("@Q", "%" + q + "%")).Rows.Cast<DataRow>()
                                     select r.Tam("STOKID") into id
                                     where !idler.Contains(id)
                                     select id).ToList();
            if (barkodIdler.Count > 0)
            {
                // The remaining ids are integers joined into an IN list, so a single query fetches
                // their full rows.
                DataTable dataTable2 = SpHelper.SpTablo("MOBIL_LKSTOK_FATURA", ("@PARAMETRE", $"AND FIRMAID={kullanici.FirmaId} AND STOKID IN ({string.Join(',', barkodIdler)})"));
                foreach (DataRow row2 in dataTable2.Rows)
                {
                    if (!sadeceHammadde || !row2.Str("TURU").Trim().Equals("Mamul", StringComparison.OrdinalIgnoreCase))
                    {
                        FaturaStok item2 = Satir(row2);
                        // HashSet.Add returns false for an id already present, so an item returned
                        // twice by the procedure is added only once.
                        if (idler.Add(item2.StokId))
                        {
                            list.Add(item2);
                            if (list.Count >= 200)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Excise rates come from one extra STOK query for all found ids; an item with no STOK row
        // keeps 0 for both.
        if (list.Count > 0)
        {
            Dictionary<int, (decimal, decimal)> dictionary = new Dictionary<int, (decimal, decimal)>();
            foreach (DataRow row3 in SpHelper.SorguTablo("SELECT STOKID, ISNULL(OTV,0) OTV, ISNULL(OIV,0) OIV FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID IN (" + string.Join(',', list.Select((FaturaStok x) => x.StokId)) + ")", ("@F", kullanici.FirmaId)).Rows)
            {
                dictionary[row3.Tam("STOKID")] = (row3.Ondalik("OTV"), row3.Ondalik("OIV"));
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (dictionary.TryGetValue(list[i].StokId, out (decimal, decimal) vergiler))
                {
                    // FaturaStok is copied with a with-expression and the copy replaces the list
                    // entry, because the rates are set on a new value rather than changed in
                    // place.
                    list[i] = list[i] with
                    {
                        OtvOran = vergiler.Item1,
                        OivOran = vergiler.Item2
                    };
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Single-item form of the StokAra mapping for one id in the current firm; null when the
    /// procedure returns no row.
    /// </summary>
    public static FaturaStok? StokGetir(int stokId)
    {
        Kullanici kullanici = Oturum.Kullanici;
        DataTable dataTable = SpHelper.SpTablo("MOBIL_LKSTOK_FATURA", ("@PARAMETRE", $"AND FIRMAID={kullanici.FirmaId} AND STOKID={stokId}"));
        if (dataTable.Rows.Count == 0)
        {
            return null;
        }

        DataRow dataRow = dataTable.Rows[0];
        FaturaStok faturaStok = new FaturaStok(dataRow.Tam("STOKID"), dataRow.Str("ADI"), dataRow.Str("KODU"), dataRow.Str("BARKOD"), (dataRow.Str("FATURABIRIMI").Length > 0) ? dataRow.Str("FATURABIRIMI") : dataRow.Str("BIRIM", "ADET"), dataRow.Ondalik("SATISKDV", 20m), dataRow.Ondalik("ALISKDV", 20m), dataRow.Ondalik("SFIYAT1"), dataRow.Ondalik("SONALISF"), dataRow.Ondalik("MALIYET"), 0m, 0m, dataRow.Bool("SFIYAT1KDV"));
        // As in StokAra, OTV and OIV are read from STOK with NULL as 0; if that row is missing the
        // item keeps 0 for both.
        DataTable dataTable2 = SpHelper.SorguTablo("SELECT ISNULL(OTV,0) OTV, ISNULL(OIV,0) OIV FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID=@S", ("@F", kullanici.FirmaId), ("@S", stokId));
        if (dataTable2.Rows.Count > 0)
        {
            faturaStok = faturaStok with
            {
                OtvOran = dataTable2.Rows[0].Ondalik("OTV"),
                OivOran = dataTable2.Rows[0].Ondalik("OIV")
            };
        }

        return faturaStok;
    }

    /// <summary>
    /// Cached under "EDEVLETDURUM"; like the two lists below it reads ID and EDURUM columns, with
    /// up to 10 rows.
    /// </summary>
    public static List<LookupKod> EDevletDurumListesi()
    {
        return Sabit("EDEVLETDURUM", delegate
        {
            List<LookupKod> list = new List<LookupKod>();
            DataTable dataTable = SpHelper.SpTablo("PRL_EDEVLETDURUM", ("@LIMIT", "10"), ("@PARAMETRE", ""));
            foreach (DataRow row in dataTable.Rows)
            {
                list.Add(new LookupKod(row.Tam("ID"), row.Str("EDURUM")));
            }

            return list;
        });
    }

    /// <summary>
    /// Same pattern as EDevletDurumListesi with its own procedure and cache key, allowing up to 20
    /// rows.
    /// </summary>
    public static List<LookupKod> EFaturaDurumListesi()
    {
        return Sabit("EFATURADURUM", delegate
        {
            List<LookupKod> list = new List<LookupKod>();
            DataTable dataTable = SpHelper.SpTablo("PRL_EFATURADURUM", ("@LIMIT", "20"), ("@PARAMETRE", ""));
            foreach (DataRow row in dataTable.Rows)
            {
                list.Add(new LookupKod(row.Tam("ID"), row.Str("EDURUM")));
            }

            return list;
        });
    }

    /// <summary>
    /// Same pattern again, up to 10 rows, cached under "EFATTUR".
    /// </summary>
    public static List<LookupKod> EFatTuruListesi()
    {
        return Sabit("EFATTUR", delegate
        {
            List<LookupKod> list = new List<LookupKod>();
            DataTable dataTable = SpHelper.SpTablo("PRL_EFATTUR", ("@LIMIT", "10"), ("@PARAMETRE", ""));
            foreach (DataRow row in dataTable.Rows)
            {
                list.Add(new LookupKod(row.Tam("ID"), row.Str("EDURUM")));
            }

            return list;
        });
    }

    /// <summary>
    /// Searches tax-exemption definitions of the current firm that are not deleted, up to 30.
    /// tipFiltre, when given, adds an exact TIP match, and a non-empty cleaned q adds a LIKE on
    /// code or description.
    /// </summary>
    public static List<KdvMuafKodu> KdvMuafAra(string q, int? tipFiltre = null)
    {
        Kullanici kullanici = Oturum.Kullanici;
        q = Temizle(q);
        string text = $"AND FIRMAID={kullanici.FirmaId} AND ISNULL(SIL,0)=0";
        if (tipFiltre.HasValue)
        {
            text += $" AND TIP={tipFiltre.Value}";
        }

        if (q.Length > 0)
        {
            text += $" AND (KODU LIKE '%{q}%' OR ACIKLAMA LIKE '%{q}%')";
        }

        List<KdvMuafKodu> list = new List<KdvMuafKodu>();
        DataTable dataTable = SpHelper.SpTablo("PRL_KDVMUAFTANIM", ("@LIMIT", "30"), ("@PARAMETRE", text));
        foreach (DataRow row in dataTable.Rows)
        {
            list.Add(new KdvMuafKodu(row.Tam("ID"), row.Str("KODU"), row.Str("ACIKLAMA"), row.Str("ORAN"), row.Tam("TIP")));
        }

        return list;
    }

    /// <summary>
    /// Reads the current sale price, its KDV-inclusive flag and the sale KDV rate of one item. A
    /// missing item gives (0, false, 0), the same result as an item whose columns are NULL.
    /// </summary>
    public static (decimal fiyat, bool kdvDahil, decimal kdvOran) StokFiyatOku(int stokId)
    {
        Kullanici kullanici = Oturum.Kullanici;
        DataTable dataTable = SpHelper.SorguTablo("SELECT ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(SFIYAT1KDV,0) SFIYAT1KDV, ISNULL(SATISKDV,0) SATISKDV\r\n              FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID=@S", ("@F", kullanici.FirmaId), ("@S", stokId));
        if (dataTable.Rows.Count == 0)
        {
            return (fiyat: 0m, kdvDahil: false, kdvOran: 0m);
        }

        DataRow dataRow = dataTable.Rows[0];
        return (fiyat: dataRow.Ondalik("SFIYAT1"), kdvDahil: dataRow.Bool("SFIYAT1KDV"), kdvOran: dataRow.Ondalik("SATISKDV"));
    }

    /// <summary>
    /// Returns up to 20 earlier lines of one item from active invoices of one direction, newest
    /// first. satis true filters TUR -1 and false filters TUR 1, the values Ekle logs as sale and
    /// purchase. Tarih may be null here, unlike in OkuBaslik.
    /// </summary>
    public static List<FaturaFiyatGecmis> FiyatGecmisi(int stokId, bool satis)
    {
        Kullanici kullanici = Oturum.Kullanici;
        List<FaturaFiyatGecmis> list = new List<FaturaFiyatGecmis>();
        DataTable dataTable = SpHelper.SorguTablo("SELECT TOP 20 F.FATID, ISNULL(F.FATNO,'') FATNO, F.TARIH, ISNULL(F.UNVANI,'') UNVANI,\r\n                     FI.BFIYAT, ISNULL(FI.SATIRIND,0) SATIRIND, ISNULL(FI.SATIRIND2,0) SATIRIND2\r\n              FROM FATISL FI WITH (NOLOCK)\r\n              JOIN FATURA F WITH (NOLOCK) ON FI.FATID = F.FATID\r\n              WHERE FI.STOKID=@STOKID AND F.FIRMAID=@FIRMAID AND ISNULL(FI.SIL,0)=0\r\n                    AND ISNULL(F.SIL,0)=0 AND F.TUR=@TUR\r\n              ORDER BY F.TARIH DESC, F.FATID DESC", ("@STOKID", stokId), ("@FIRMAID", kullanici.FirmaId), ("@TUR", satis ? (-1) : 1));
        foreach (DataRow row in dataTable.Rows)
        {
            list.Add(new FaturaFiyatGecmis(row.Tam("FATID"), row.Str("FATNO"), Tarih(row, "TARIH"), row.Str("UNVANI"), row.Ondalik("BFIYAT"), row.Ondalik("SATIRIND"), row.Ondalik("SATIRIND2")));
        }

        return list;
    }

    /// <summary>
    /// Inserts a new invoice and returns its FATID. brut is the sum of line Brut values. net is the
    /// sum of line Net values plus the footer net. With lines Brut 1100 and Net 1000, Ek1 50 and
    /// Ind1 100, net is 950 and SIND is 1100 − 950 = 150.
    /// </summary>
    public static int Ekle(FaturaBaslik b, IReadOnlyList<FaturaKalem> satirlar, IReadOnlyList<FaturaVergiSatiri>? vergiSatirlari = null, IReadOnlyList<FaturaIrsaliyeSatiri>? irsaliyeSatirlari = null)
    {
        Kullanici kullanici = Oturum.Kullanici;
        decimal brut = satirlar.Sum((FaturaKalem s) => s.Brut);
        decimal net = satirlar.Sum((FaturaKalem s) => s.Net) + FooterNet(b);
        // Every write below uses this one connection and transaction, so either the header, lines
        // and all extra rows are saved together or none of them are.
        using (SqlConnection sqlConnection = DbBaglanti.Ac(Oturum.Dize))
        {
            using SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();
            int fatId;
            try
            {
                SqlCommand sqlCommand = SpCmd(sqlConnection, sqlTransaction, "MOBIL_FATURAEKLE");
                sqlCommand.Parameters.AddWithValue("@FIRMAID", kullanici.FirmaId);
                // A branch or warehouse of 0 or below falls back to the user's default; Guncelle
                // instead keeps the stored value in that case.
                sqlCommand.Parameters.AddWithValue("@SUBEID", (b.SubeId > 0) ? b.SubeId : kullanici.SubeId);
                sqlCommand.Parameters.AddWithValue("@DEPOID", (b.DepoId > 0) ? b.DepoId : kullanici.DepoId);
                sqlCommand.Parameters.AddWithValue("@TUR", b.Tur);
                BaslikParametreleri(sqlCommand, b, brut);
                sqlCommand.Parameters.AddWithValue("@ADD_USERID", kullanici.NovaUserId);
                // The procedure returns the new FATID as a scalar, and every later step uses it.
                fatId = Convert.ToInt32(sqlCommand.ExecuteScalar());
                // Fills the header columns that the insert procedure does not take, such as
                // totals, discounts, tax sums and reference fields; it has to run inside the same
                // transaction because the new row is not yet committed.
                SindDuzelt(sqlConnection, sqlTransaction, fatId, b, brut - net, net, satirlar);
                SatirlariYaz(sqlConnection, sqlTransaction, fatId, satirlar, kullanici.FirmaId, b);
                // A null tax or waybill list becomes an empty array, which leaves the invoice with
                // no such rows.
                VergiSatirlariYaz(sqlConnection, sqlTransaction, fatId, vergiSatirlari ?? Array.Empty<FaturaVergiSatiri>());
                IrsaliyeSatirlariYaz(sqlConnection, sqlTransaction, fatId, irsaliyeSatirlari ?? Array.Empty<FaturaIrsaliyeSatiri>());
                // DetayUpsert must run before DetayBilgileriGuncelle, because the update only
                // changes an existing FATURADETAY row.
                DetayUpsert(sqlConnection, sqlTransaction, fatId);
                DetayBilgileriGuncelle(sqlConnection, sqlTransaction, fatId, b);
                sqlTransaction.Commit();
            }
            catch
            {
                // Any failure in the steps above rolls back everything, and the exception is
                // rethrown to the caller.
                sqlTransaction.Rollback();
                throw;
            }

            // The log is written only after commit; Tur -1 is labelled as a sale and any other
            // value as a purchase.
            LogServis.Ekle("FATURA", fatId, $"Fatura Eklendi \\ {((b.Tur == -1) ? "Satış" : "Alış")} \\ {b.FatNo} — {b.Unvani} \\ {b.GToplam:N2}");
            return fatId;
        }
    }

    /// <summary>
    /// Rewrites an existing invoice in one transaction. It updates the header, marks the old active
    /// lines -2, writes the new lines and replaces the tax and waybill rows. Totals are computed as
    /// in Ekle.
    /// </summary>
    public static void Guncelle(int fatId, FaturaBaslik b, IReadOnlyList<FaturaKalem> satirlar, IReadOnlyList<FaturaVergiSatiri>? vergiSatirlari = null, IReadOnlyList<FaturaIrsaliyeSatiri>? irsaliyeSatirlari = null)
    {
        Kullanici kullanici = Oturum.Kullanici;
        decimal brut = satirlar.Sum((FaturaKalem s) => s.Brut);
        decimal net = satirlar.Sum((FaturaKalem s) => s.Net) + FooterNet(b);
        // The log tracker for this FATURA row is created before any write, and DuzeltLogla is
        // called only after a successful commit.
        LogIzleme logIzleme = LogServis.Izle("FATURA", "FATID", fatId);
        using (SqlConnection sqlConnection = DbBaglanti.Ac(Oturum.Dize))
        {
            using SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();
            try
            {
                // Limited by FATID and FIRMAID, so an id from another firm updates nothing. SUBEID
                // and DEPOID keep their stored values when the new value is 0 or below. HESAPID is
                // set to the same value as FISHESAPID, and TEVKIFATTOPLAM is always reset to 0.
                SqlCommand sqlCommand = new SqlCommand("UPDATE FATURA SET\r\n                  FISTURID=@FISTURID, FISTURADI=@FISTURADI,\r\n                  SUBEID=CASE WHEN @SUBEID>0 THEN @SUBEID ELSE SUBEID END,\r\n                  DEPOID=CASE WHEN @DEPOID>0 THEN @DEPOID ELSE DEPOID END,\r\n                  FISHESAPID=@FISHESAPID, HESAPID=@FISHESAPID,\r\n                  UNVANI=@UNVANI, ADRES1=@ADRES1, ADRES2=@ADRES2, VD=@VD, VDNO=@VDNO,\r\n                  FATNO=@FATNO, TARIH=@TARIH, VADE=@VADE, ACIKLAMA=@ACIKLAMA,\r\n                  DOVIZ=@DOVIZ, KUR=@KUR, PROJEID=@PROJEID, MASMERID=@MASMERID,\r\n                  TOPLAM=@TOPLAM, SIND=@SIND, NTOPLAM=@NTOPLAM, KDV=@KDV, GTOPLAM=@GTOPLAM,\r\n                  OTV=@OTV, OIV=@OIV, VERGITOPLAM=@VERGITOPLAM, TEVKIFATTOPLAM=0, BABSTUTAR=@BABSTUTAR,\r\n                  DTOPLAM=@DTOPLAMD,\r\n                  EKORAN1=@EKORAN1, EKORAN2=@EKORAN2, EKORAN3=@EKORAN3,\r\n                  INDORAN1=@INDORAN1, INDORAN2=@INDORAN2, INDORAN3=@INDORAN3,\r\n                  IND1=@IND1, IND2=@IND2, IND3=@IND3, EK1=@EK1, EK2=@EK2, EK3=@EK3,\r\n                  KDVSIZLIKKODU=@KDVSIZLIKKODU, KDVACIKLAMA=@KDVACIKLAMA,\r\n                  SIPARISNO=@SIPARISNO, SIPARISTARIHI=@SIPARISTARIHI,\r\n                  YEVNO=@YEVNO, YEVMTARIH=@YEVMTARIH,\r\n                  IRSALIYENO=@IRSALIYENO, IRSALIYETARIHI=@IRSALIYETARIHI,\r\n                  FISACIKLAMA=@FISACIKLAMA, FIPTALACIKLAMA=@FIPTALACIKLAMA, ACIKLAMA2=@ACIKLAMA2,\r\n                  TEL=@TEL, FAX=@FAX, EMAIL=@EMAIL,\r\n                  ODEMEHESAPID=@ODEMEHESAPID, ODENENTUTAR=@ODENENTUTAR,\r\n                  EDIT_DATE=GETDATE(), EDIT_USERID=@EDIT_USERID\r\n                  WHERE FATID=@FATID AND FIRMAID=@FIRMAID", sqlConnection, sqlTransaction);
                sqlCommand.Parameters.AddWithValue("@FATID", fatId);
                sqlCommand.Parameters.AddWithValue("@FIRMAID", kullanici.FirmaId);
                // The raw values are passed on; the CASE in the statement decides whether they
                // replace the stored ones.
                sqlCommand.Parameters.AddWithValue("@SUBEID", b.SubeId);
                sqlCommand.Parameters.AddWithValue("@DEPOID", b.DepoId);
                // A project or cost center of 0 or below is written as NULL.
                sqlCommand.Parameters.AddWithValue("@PROJEID", (b.ProjeId > 0) ? ((object)b.ProjeId) : DBNull.Value);
                sqlCommand.Parameters.AddWithValue("@MASMERID", (b.MasMerId > 0) ? ((object)b.MasMerId) : DBNull.Value);
                BaslikParametreleri(sqlCommand, b, brut);
                // The same brut − net discount that Ekle passes to SindDuzelt.
                sqlCommand.Parameters.AddWithValue("@SIND", (double)(brut - net));
                sqlCommand.Parameters.AddWithValue("@NTOPLAM", (double)net);
                sqlCommand.Parameters.AddWithValue("@EKORAN1", (double)b.EkOran1);
                sqlCommand.Parameters.AddWithValue("@EKORAN2", (double)b.EkOran2);
                sqlCommand.Parameters.AddWithValue("@EKORAN3", (double)b.EkOran3);
                sqlCommand.Parameters.AddWithValue("@INDORAN1", (double)b.IndOran1);
                sqlCommand.Parameters.AddWithValue("@INDORAN2", (double)b.IndOran2);
                sqlCommand.Parameters.AddWithValue("@INDORAN3", (double)b.IndOran3);
                sqlCommand.Parameters.AddWithValue("@IND1", (double)b.Ind1);
                sqlCommand.Parameters.AddWithValue("@IND2", (double)b.Ind2);
                sqlCommand.Parameters.AddWithValue("@IND3", (double)b.Ind3);
                sqlCommand.Parameters.AddWithValue("@EK1", (double)b.Ek1);
                sqlCommand.Parameters.AddWithValue("@EK2", (double)b.Ek2);
                sqlCommand.Parameters.AddWithValue("@EK3", (double)b.Ek3);
                // Text values are cut to the column limits with Kirp before sending, so a longer
                // value is stored shortened instead of failing.
                sqlCommand.Parameters.AddWithValue("@SIPARISNO", Kirp(b.Iade1No, 100));
                sqlCommand.Parameters.AddWithValue("@SIPARISTARIHI", (object?)b.Iade1Tarihi ?? ((object)DBNull.Value));
                sqlCommand.Parameters.AddWithValue("@YEVNO", Kirp(b.Iade2No, 100));
                sqlCommand.Parameters.AddWithValue("@YEVMTARIH", (object?)b.Iade2Tarihi ?? ((object)DBNull.Value));
                sqlCommand.Parameters.AddWithValue("@IRSALIYENO", Kirp(b.IrsaliyeNo, 50));
                sqlCommand.Parameters.AddWithValue("@IRSALIYETARIHI", (object?)b.IrsaliyeTarihi ?? ((object)DBNull.Value));
                sqlCommand.Parameters.AddWithValue("@FISACIKLAMA", Kirp(b.FisAciklama, 250));
                sqlCommand.Parameters.AddWithValue("@FIPTALACIKLAMA", Kirp(b.IptalAciklama, 200));
                sqlCommand.Parameters.AddWithValue("@ACIKLAMA2", Kirp(b.Firma, 500));
                sqlCommand.Parameters.AddWithValue("@TEL", Kirp(b.Telefon, 20));
                sqlCommand.Parameters.AddWithValue("@FAX", Kirp(b.Faks, 20));
                sqlCommand.Parameters.AddWithValue("@EMAIL", Kirp(b.Email, 100));
                VergiParametreleri(sqlCommand, b, satirlar);
                sqlCommand.Parameters.AddWithValue("@EDIT_USERID", kullanici.NovaUserId);
                sqlCommand.ExecuteNonQuery();
                // Old active lines are marked -2 rather than deleted. Lines already deleted keep
                // their value because of ISNULL(SIL,0)=0, and Satirlar will show only the lines
                // written next.
                SqlCommand sqlCommand2 = new SqlCommand("UPDATE FATISL SET SIL=-2, SILINDI=-2 WHERE FATID=@FATID AND ISNULL(SIL,0)=0", sqlConnection, sqlTransaction);
                sqlCommand2.Parameters.Add(new SqlParameter("@FATID", fatId));
                sqlCommand2.ExecuteNonQuery();
                SatirlariYaz(sqlConnection, sqlTransaction, fatId, satirlar, kullanici.FirmaId, b);
                // These helpers delete and reinsert, so a null list here removes every existing
                // tax or waybill row of the invoice.
                VergiSatirlariYaz(sqlConnection, sqlTransaction, fatId, vergiSatirlari ?? Array.Empty<FaturaVergiSatiri>());
                IrsaliyeSatirlariYaz(sqlConnection, sqlTransaction, fatId, irsaliyeSatirlari ?? Array.Empty<FaturaIrsaliyeSatiri>());
                DetayUpsert(sqlConnection, sqlTransaction, fatId);
                DetayBilgileriGuncelle(sqlConnection, sqlTransaction, fatId, b);
                sqlTransaction.Commit();
            }
            catch
            {
                sqlTransaction.Rollback();
                throw;
            }

            LogServis.Yaz("FATURA", "DUZELT", $"Fatura Düzeltildi \\ {((b.Tur == -1) ? "Satış" : "Alış")} \\ {b.FatNo} — {b.Unvani} \\ {b.GToplam:N2}", fatId);
            // Called after the update log, once the transaction has committed.
            logIzleme.DuzeltLogla();
        }
    }

    /// <summary>
    /// Soft-deletes an invoice by setting SIL to -2 on the header and its lines; Listele finds it
    /// again only with a KayitDurum other than Aktif and Pasif.
    /// </summary>
    public static void Sil(int fatId, string fatNo)
    {
        Kullanici kullanici = Oturum.Kullanici;
        // The header update is limited to the current firm and records who deleted it and when.
        SpHelper.SorguCalistir("UPDATE FATURA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE FATID=@F AND FIRMAID=@FIRMAID", ("@F", fatId), ("@FIRMAID", kullanici.FirmaId), ("@U", kullanici.NovaUserId));
        // The line update matches on FATID only and runs as a separate command after the header
        // update.
        SpHelper.SorguCalistir("UPDATE FATISL SET SIL=-2, SILINDI=-2 WHERE FATID=@F", ("@F", fatId));
        LogServis.Sil("FATURA", fatId, "Fatura Silindi \\ " + fatNo);
    }

    /// <summary>
    /// Footer net change: additions minus discounts; Ek1 50 and Ind1 100 with the rest 0 gives −50.
    /// </summary>
    public static decimal FooterNet(FaturaBaslik b)
    {
        return b.Ek1 + b.Ek2 + b.Ek3 - (b.Ind1 + b.Ind2 + b.Ind3);
    }

    /// <summary>
    /// Factor that scales line totals to include the footer. For lineNet 1000 and footerNet −50 it
    /// returns 950/1000 = 0.95. With lineNet 0 it returns 1 when the footer is also 0, else 0, so
    /// the division never has a zero divisor.
    /// </summary>
    public static decimal FooterOlcek(decimal lineNet, decimal footerNet)
    {
        return (lineNet != 0m) ? ((lineNet + footerNet) / lineNet) : ((footerNet == 0m) ? 1 : 0);
    }

    /// <summary>
    /// Header parameters shared by the insert procedure and the UPDATE in Guncelle, so both paths
    /// store the same values. Dates lose their time part, an empty currency becomes TL, and a rate
    /// of 0 or below becomes 1. Amounts are sent as double.
    /// </summary>
    private static void BaslikParametreleri(SqlCommand cmd, FaturaBaslik b, decimal brut)
    {
        cmd.Parameters.AddWithValue("@FISTURID", b.FisTurId);
        cmd.Parameters.AddWithValue("@FISTURADI", b.FisTurAdi);
        cmd.Parameters.AddWithValue("@FISHESAPID", b.HesapId);
        cmd.Parameters.AddWithValue("@UNVANI", b.Unvani);
        cmd.Parameters.AddWithValue("@ADRES1", b.Adres1);
        cmd.Parameters.AddWithValue("@ADRES2", b.Adres2);
        cmd.Parameters.AddWithValue("@VD", b.Vd);
        cmd.Parameters.AddWithValue("@VDNO", Vkn.Temizle(b.VdNo));
        cmd.Parameters.AddWithValue("@FATNO", b.FatNo);
        cmd.Parameters.AddWithValue("@TARIH", b.Tarih.Date);
        cmd.Parameters.AddWithValue("@VADE", b.Vade.Date);
        cmd.Parameters.AddWithValue("@ACIKLAMA", b.Aciklama);
        cmd.Parameters.AddWithValue("@DOVIZ", (b.Doviz.Length > 0) ? b.Doviz : "TL");
        cmd.Parameters.AddWithValue("@KUR", (double)((b.Kur > 0m) ? b.Kur : 1m));
        cmd.Parameters.AddWithValue("@TOPLAM", (double)brut);
        cmd.Parameters.AddWithValue("@KDV", (double)b.Kdv);
        cmd.Parameters.AddWithValue("@GTOPLAM", (double)b.GToplam);
    }

    /// <summary>
    /// Second write after the insert procedure: sets the discount and net totals and every header
    /// column the procedure did not take. FATID alone picks the row, since the row was just created
    /// in this transaction.
    /// </summary>
    private static void SindDuzelt(SqlConnection con, SqlTransaction tran, int fatId, FaturaBaslik b, decimal sind, decimal net, IReadOnlyList<FaturaKalem> satirlar)
    {
        SqlCommand sqlCommand = new SqlCommand("UPDATE FATURA SET\r\n              SIND=@SIND, NTOPLAM=@NTOPLAM,\r\n              PROJEID=@PROJEID, MASMERID=@MASMERID,\r\n              OTV=@OTV, OIV=@OIV, VERGITOPLAM=@VERGITOPLAM, TEVKIFATTOPLAM=0, BABSTUTAR=@BABSTUTAR,\r\n              DTOPLAM=@DTOPLAMD,\r\n              EKORAN1=@EKORAN1, EKORAN2=@EKORAN2, EKORAN3=@EKORAN3,\r\n              INDORAN1=@INDORAN1, INDORAN2=@INDORAN2, INDORAN3=@INDORAN3,\r\n              IND1=@IND1, IND2=@IND2, IND3=@IND3,\r\n              EK1=@EK1, EK2=@EK2, EK3=@EK3,\r\n              KDVSIZLIKKODU=@KDVSIZLIKKODU, KDVACIKLAMA=@KDVACIKLAMA,\r\n              SIPARISNO=@SIPARISNO, SIPARISTARIHI=@SIPARISTARIHI,\r\n              YEVNO=@YEVNO, YEVMTARIH=@YEVMTARIH,\r\n              IRSALIYENO=@IRSALIYENO, IRSALIYETARIHI=@IRSALIYETARIHI,\r\n              FISACIKLAMA=@FISACIKLAMA, FIPTALACIKLAMA=@FIPTALACIKLAMA, ACIKLAMA2=@ACIKLAMA2,\r\n              TEL=@TEL, FAX=@FAX, EMAIL=@EMAIL,\r\n              ODEMEHESAPID=@ODEMEHESAPID, ODENENTUTAR=@ODENENTUTAR\r\n              WHERE FATID=@FATID", con, tran);
        sqlCommand.Parameters.AddWithValue("@FATID", fatId);
        sqlCommand.Parameters.AddWithValue("@SIND", (double)sind);
        sqlCommand.Parameters.AddWithValue("@NTOPLAM", (double)net);
        sqlCommand.Parameters.AddWithValue("@PROJEID", (b.ProjeId > 0) ? ((object)b.ProjeId) : DBNull.Value);
        sqlCommand.Parameters.AddWithValue("@MASMERID", (b.MasMerId > 0) ? ((object)b.MasMerId) : DBNull.Value);
        sqlCommand.Parameters.AddWithValue("@EKORAN1", (double)b.EkOran1);
        sqlCommand.Parameters.AddWithValue("@EKORAN2", (double)b.EkOran2);
        sqlCommand.Parameters.AddWithValue("@EKORAN3", (double)b.EkOran3);
        sqlCommand.Parameters.AddWithValue("@INDORAN1", (double)b.IndOran1);
        sqlCommand.Parameters.AddWithValue("@INDORAN2", (double)b.IndOran2);
        sqlCommand.Parameters.AddWithValue("@INDORAN3", (double)b.IndOran3);
        sqlCommand.Parameters.AddWithValue("@IND1", (double)b.Ind1);
        sqlCommand.Parameters.AddWithValue("@IND2", (double)b.Ind2);
        sqlCommand.Parameters.AddWithValue("@IND3", (double)b.Ind3);
        sqlCommand.Parameters.AddWithValue("@EK1", (double)b.Ek1);
        sqlCommand.Parameters.AddWithValue("@EK2", (double)b.Ek2);
        sqlCommand.Parameters.AddWithValue("@EK3", (double)b.Ek3);
        sqlCommand.Parameters.AddWithValue("@SIPARISNO", Kirp(b.Iade1No, 100));
        sqlCommand.Parameters.AddWithValue("@SIPARISTARIHI", (object?)b.Iade1Tarihi ?? ((object)DBNull.Value));
        sqlCommand.Parameters.AddWithValue("@YEVNO", Kirp(b.Iade2No, 100));
        sqlCommand.Parameters.AddWithValue("@YEVMTARIH", (object?)b.Iade2Tarihi ?? ((object)DBNull.Value));
        sqlCommand.Parameters.AddWithValue("@IRSALIYENO", Kirp(b.IrsaliyeNo, 50));
        sqlCommand.Parameters.AddWithValue("@IRSALIYETARIHI", (object?)b.IrsaliyeTarihi ?? ((object)DBNull.Value));
        sqlCommand.Parameters.AddWithValue("@FISACIKLAMA", Kirp(b.FisAciklama, 250));
        sqlCommand.Parameters.AddWithValue("@FIPTALACIKLAMA", Kirp(b.IptalAciklama, 200));
        sqlCommand.Parameters.AddWithValue("@ACIKLAMA2", Kirp(b.Firma, 500));
        sqlCommand.Parameters.AddWithValue("@TEL", Kirp(b.Telefon, 20));
        sqlCommand.Parameters.AddWithValue("@FAX", Kirp(b.Faks, 20));
        sqlCommand.Parameters.AddWithValue("@EMAIL", Kirp(b.Email, 100));
        VergiParametreleri(sqlCommand, b, satirlar);
        sqlCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the tax-related header parameters used by both SindDuzelt and Guncelle. OTV and OIV are
    /// line sums scaled by FooterOlcek, so line OTV 100 with factor 0.95 is stored as 95.
    /// </summary>
    private static void VergiParametreleri(SqlCommand cmd, FaturaBaslik b, IReadOnlyList<FaturaKalem> satirlar)
    {
        decimal olcek = FooterOlcek(satirlar.Sum((FaturaKalem s) => s.Net), FooterNet(b));
        decimal otv = satirlar.Sum((FaturaKalem s) => s.Otv) * olcek;
        decimal oiv = satirlar.Sum((FaturaKalem s) => s.Oiv) * olcek;
        cmd.Parameters.AddWithValue("@OTV", (double)otv);
        cmd.Parameters.AddWithValue("@OIV", (double)oiv);
        // Amount without KDV: GToplam 1180 with Kdv 180 gives 1000.
        cmd.Parameters.AddWithValue("@BABSTUTAR", (double)(b.GToplam - b.Kdv));
        // The foreign-currency total is GToplam / Kur only when Kur is above 1; GToplam 3000 at
        // Kur 30 gives 100, and a rate of 1 or less stores 0. The parameter is named @DTOPLAMD and
        // both UPDATE statements assign it to DTOPLAM.
        cmd.Parameters.AddWithValue("@DTOPLAMD", (double)((b.Kur > 1m) ? (b.GToplam / b.Kur) : 0m));
        cmd.Parameters.AddWithValue("@KDVSIZLIKKODU", Kirp(b.KdvSizlikKodu, 20));
        cmd.Parameters.AddWithValue("@KDVACIKLAMA", Kirp(b.KdvAciklama, 100));
        cmd.Parameters.AddWithValue("@VERGITOPLAM", (double)b.VergiToplam);
        // A payment account of 0 or below is stored as NULL.
        cmd.Parameters.AddWithValue("@ODEMEHESAPID", (b.OdemeHesapId > 0) ? ((object)b.OdemeHesapId) : DBNull.Value);
        cmd.Parameters.AddWithValue("@ODENENTUTAR", (double)b.OdenenTutar);
    }

    /// <summary>
    /// Inserts each line through MOBIL_FATISLEEKLE, then updates that line's remaining columns. For
    /// purchase invoices (Tur 1) it also writes each item's cost back to STOK. Line numbers follow
    /// the order of satirlar, starting at 1.
    /// </summary>
    private static void SatirlariYaz(SqlConnection con, SqlTransaction tran, int fatId, IReadOnlyList<FaturaKalem> satirlar, int firmaId, FaturaBaslik b)
    {
        Dictionary<int, decimal> dictionary;
        // Only sale invoices (Tur -1) look up current costs, for the non-service lines only.
        if (b.Tur == -1)
        {
            try
            {
                dictionary = StokFiyatServis.Maliyetler(satirlar.Where((FaturaKalem x) => !x.Hizmet).Select((FaturaKalem x) => x.StokId));
            }
            catch
            {
                // If the cost lookup throws, the sale is still saved and every line's cost becomes
                // 0.
                dictionary = new Dictionary<int, decimal>();
            }
        }
        else
        {
            dictionary = new Dictionary<int, decimal>();
        }

        int satirNo = 0;
        foreach (FaturaKalem satir in satirlar)
        {
            // The cost is 0 for service lines, the entered unit price for purchases, and the
            // looked-up cost for other Tur values, or 0 when an item is not in the map.
            decimal maliyet = (satir.Hizmet ? 0m : ((b.Tur == 1) ? satir.BFiyat : dictionary.GetValueOrDefault(satir.StokId, 0m)));
            SqlCommand sqlCommand = SpCmd(con, tran, "MOBIL_FATISLEEKLE");
            sqlCommand.Parameters.AddWithValue("@FATID", fatId);
            // Service lines are sent with STOKID −1, whatever StokId they carry.
            sqlCommand.Parameters.AddWithValue("@STOKID", satir.Hizmet ? (-1) : satir.StokId);
            sqlCommand.Parameters.AddWithValue("@HESAPID", satir.HesapId);
            sqlCommand.Parameters.AddWithValue("@BARKOD", satir.Barkod);
            sqlCommand.Parameters.AddWithValue("@ADET", (double)satir.Adet);
            sqlCommand.Parameters.AddWithValue("@BFIYAT", (double)satir.BFiyat);
            sqlCommand.Parameters.AddWithValue("@KDV", (double)satir.KdvOran);
            sqlCommand.Parameters.AddWithValue("@FBIRIM", (satir.Birim.Length > 0) ? satir.Birim : "ADET");
            sqlCommand.Parameters.AddWithValue("@SATIRIND", (double)satir.SatirInd1);
            sqlCommand.Parameters.AddWithValue("@ACIKLAMA", satir.Aciklama);
            sqlCommand.Parameters.AddWithValue("@FATFIRMAID", firmaId);
            // The procedure returns the new FATISLID, which the follow-up UPDATE uses to find the
            // row.
            int fatIslId = Convert.ToInt32(sqlCommand.ExecuteScalar());
            // Any Doviz other than exactly "TL" with a positive rate divides the price by Kur;
            // BFiyat 300 at Kur 30 gives 10.
            decimal dovizFiyat = ((b.Doviz != "TL" && b.Kur > 0m) ? (satir.BFiyat / b.Kur) : satir.BFiyat);
            SqlCommand sqlCommand2 = new SqlCommand("UPDATE FATISL SET\r\n                  KODU=@KODU, SATIRNO=@SATIRNO, DOVIZ=@DOVIZ, KUR=@KUR,\r\n                  DFBFIYAT=@DFBFIYAT, DBFIYAT=@DBFIYAT, DTOPLAM=@DTOPLAM,\r\n                  KDVDAHIL=@KDVDAHIL, OTV=@OTV, OIV=@OIV,\r\n                  SATIRIND2=@SATIRIND2, SATIRIND3=@SATIRIND3, FBTOPLAM=@FBTOPLAM, TOPLAM=@TOPLAM,\r\n                  TEVORAN=@TEVORAN, TEVKANUNKODU=@TEVKANUNKODU, TEVKANUNACIKLAMA=@TEVKANUNACIKLAMA,\r\n                  KDVSIZLIKKODU=@KDVSIZLIKKODU, KDVACIKLAMA=@KDVACIKLAMA,\r\n                  BMALIYET=@BMALIYET, FBMALIYET=@FBMALIYET\r\n                  WHERE FATISLID=@ID", con, tran);
            sqlCommand2.Parameters.AddWithValue("@ID", fatIslId);
            sqlCommand2.Parameters.AddWithValue("@BMALIYET", (double)maliyet);
            sqlCommand2.Parameters.AddWithValue("@FBMALIYET", (double)maliyet);
            // KODU is cut to its first 20 characters.
            sqlCommand2.Parameters.AddWithValue("@KODU", (satir.Kodu.Length > 20) ? satir.Kodu[..20] : satir.Kodu);
            sqlCommand2.Parameters.AddWithValue("@SATIRNO", ++satirNo);
            sqlCommand2.Parameters.AddWithValue("@DOVIZ", (b.Doviz.Length > 0) ? b.Doviz : "TL");
            sqlCommand2.Parameters.AddWithValue("@KUR", (double)((b.Kur > 0m) ? b.Kur : 1m));
            sqlCommand2.Parameters.AddWithValue("@DFBFIYAT", (double)dovizFiyat);
            // With dovizFiyat 10 and Adet 4, DBFIYAT is 2.5 and DTOPLAM is 40; a quantity of 0 or
            // below keeps DBFIYAT equal to dovizFiyat.
            sqlCommand2.Parameters.AddWithValue("@DBFIYAT", (double)((satir.Adet > 0m) ? (dovizFiyat / satir.Adet) : dovizFiyat));
            sqlCommand2.Parameters.AddWithValue("@DTOPLAM", (double)(dovizFiyat * satir.Adet));
            sqlCommand2.Parameters.AddWithValue("@KDVDAHIL", satir.KdvDahil ? "EVET" : "HAYIR");
            sqlCommand2.Parameters.AddWithValue("@OTV", (double)satir.OtvOran);
            sqlCommand2.Parameters.AddWithValue("@OIV", (double)satir.OivOran);
            sqlCommand2.Parameters.AddWithValue("@SATIRIND2", (double)satir.SatirInd2);
            sqlCommand2.Parameters.AddWithValue("@SATIRIND3", (double)satir.SatirInd3);
            // FBTOPLAM stores the line's Net value and TOPLAM its Toplam value, both taken as
            // computed by FaturaKalem.
            sqlCommand2.Parameters.AddWithValue("@FBTOPLAM", (double)satir.Net);
            sqlCommand2.Parameters.AddWithValue("@TOPLAM", (double)satir.Toplam);
            sqlCommand2.Parameters.AddWithValue("@TEVORAN", Kirp(satir.TevOran, 5));
            sqlCommand2.Parameters.AddWithValue("@TEVKANUNKODU", Kirp(satir.TevKanunKodu, 20));
            sqlCommand2.Parameters.AddWithValue("@TEVKANUNACIKLAMA", Kirp(satir.TevKanunAciklama, 200));
            sqlCommand2.Parameters.AddWithValue("@KDVSIZLIKKODU", Kirp(satir.KdvSizlikKodu, 20));
            sqlCommand2.Parameters.AddWithValue("@KDVACIKLAMA", Kirp(satir.KdvMuafAciklama, 100));
            sqlCommand2.ExecuteNonQuery();
            // STOK is updated only for purchase lines with a real stock id and a cost above 0;
            // every other line skips to the next one.
            if (b.Tur != 1 || satir.Hizmet || satir.StokId <= 0 || !(maliyet > 0m))
            {
                continue;
            }

            LogIzleme logIzleme = LogServis.Izle("STOK", "STOKID", satir.StokId);
            // Cost and both last-purchase price columns get the same line price, limited to the
            // current firm, and the change is logged through the tracker opened just before.
            SqlCommand sqlCommand3 = new SqlCommand("UPDATE STOK SET MALIYET=@M, SALISFIYAT=@M, SALISBFIYAT=@M\r\n                      WHERE STOKID=@S AND FIRMAID=@F", con, tran);
            sqlCommand3.Parameters.Add(new SqlParameter("@M", (double)maliyet));
            sqlCommand3.Parameters.Add(new SqlParameter("@S", satir.StokId));
            sqlCommand3.Parameters.Add(new SqlParameter("@F", firmaId));
            sqlCommand3.ExecuteNonQuery();
            logIzleme.DuzeltLogla();
        }
    }

    /// <summary>
    /// Creates the FATURADETAY row with all three status columns at 0 only when the invoice has
    /// none, so calling it again on update changes nothing.
    /// </summary>
    private static void DetayUpsert(SqlConnection con, SqlTransaction tran, int fatId)
    {
        SqlCommand sqlCommand = new SqlCommand("IF NOT EXISTS (SELECT 1 FROM FATURADETAY WHERE FATID=@FATID)\r\n              INSERT INTO FATURADETAY (FATID, EDEVLETDURUM, EFATTURU, EFATURADURUM)\r\n              VALUES (@FATID, 0, 0, 0)", con, tran);
        sqlCommand.Parameters.Add(new SqlParameter("@FATID", fatId));
        sqlCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes every e-invoice detail field from b into the existing detail row, cutting each text
    /// to its column width. Null EfatTuru and EfaturaDurum are stored as NULL.
    /// </summary>
    private static void DetayBilgileriGuncelle(SqlConnection con, SqlTransaction tran, int fatId, FaturaBaslik b)
    {
        SqlCommand sqlCommand = new SqlCommand("UPDATE FATURADETAY SET\r\n              EFATNO=@EFN, EFATTURU=@EFT, EFATURADURUM=@EFD, EDEVLETDURUM=@EDD,\r\n              EDEVLET_ILETIMYONTEMI=@EIY, EFATURA_PKUTUSU=@EPK, EFATURA_KABULREDNOTU=@RED,\r\n              EFATURAACIKLAMA=@A, ONLINE_WEBADRES=@W, EFATURA_IBAN=@I,\r\n              EI_SATICIVKNO=@EISATICIVKNO, EI_SATICIUNVAN=@EISATICIUNVAN,\r\n              EI_ALICIVKNO=@EIALICIVKNO, EI_ALICIUNVAN=@EIALICIUNVAN,\r\n              EI_ISLEMBASLATANVKNO=@EIISLEMBASLATANVKNO, EI_ISLEMBASLATANUNVAN=@EIISLEMBASLATANUNVAN,\r\n              EI_TASIYICIVKNO=@EITASIYICIVKNO, EI_TASIYICIUNVAN=@EITASIYICIUNVAN,\r\n              EI_ARACPLAKA=@EIARACPLAKA, EI_DORSEPLAKA=@EIDORSEPLAKA,\r\n              EI_ARACSOFORADISOYADI=@EISOFORADISOYADI, EI_ARACSOFORID=@EISOFORID,\r\n              EI_TESLIMATTANIM=@EITESLIMATTANIM, EI_TESLIMATADRES=@EITESLIMATADRES,\r\n              EI_TESLIMATILCE=@EITESLIMATILCE, EI_TESLIMATIL=@EITESLIMATIL, EI_TESLIMATULKE=@EITESLIMATULKE,\r\n              EI_TASIYICIPOSTAKUTUSU=@EITASIYICIPOSTAKUTUSU\r\n              WHERE FATID=@FATID", con, tran);
        sqlCommand.Parameters.AddWithValue("@FATID", fatId);
        sqlCommand.Parameters.AddWithValue("@EFN", Kirp(b.EFatNo, 50));
        sqlCommand.Parameters.AddWithValue("@EFT", (object?)b.EfatTuru ?? ((object)DBNull.Value));
        sqlCommand.Parameters.AddWithValue("@EFD", (object?)b.EfaturaDurum ?? ((object)DBNull.Value));
        sqlCommand.Parameters.AddWithValue("@EDD", b.EDevletDurum);
        sqlCommand.Parameters.AddWithValue("@EIY", Kirp(b.EdevletIletimYontemi, 20));
        sqlCommand.Parameters.AddWithValue("@EPK", Kirp(b.EfaturaPkutusu, 50));
        sqlCommand.Parameters.AddWithValue("@RED", Kirp(b.RedAciklama, 500));
        sqlCommand.Parameters.AddWithValue("@A", Kirp(b.EFaturaAciklama, 200));
        sqlCommand.Parameters.AddWithValue("@W", Kirp(b.WebAdresi, 100));
        sqlCommand.Parameters.AddWithValue("@I", Kirp(b.Iban, 50));
        sqlCommand.Parameters.AddWithValue("@EISATICIVKNO", Kirp(b.EiSaticiVkno, 11));
        sqlCommand.Parameters.AddWithValue("@EISATICIUNVAN", Kirp(b.EiSaticiUnvan, 150));
        sqlCommand.Parameters.AddWithValue("@EIALICIVKNO", Kirp(b.EiAliciVkno, 20));
        sqlCommand.Parameters.AddWithValue("@EIALICIUNVAN", Kirp(b.EiAliciUnvan, 150));
        sqlCommand.Parameters.AddWithValue("@EIISLEMBASLATANVKNO", Kirp(b.EiIslemBaslatanVkno, 11));
        sqlCommand.Parameters.AddWithValue("@EIISLEMBASLATANUNVAN", Kirp(b.EiIslemBaslatanUnvan, 150));
        sqlCommand.Parameters.AddWithValue("@EITASIYICIVKNO", Kirp(b.EiTasiyiciVkno, 11));
        sqlCommand.Parameters.AddWithValue("@EITASIYICIUNVAN", Kirp(b.EiTasiyiciUnvan, 150));
        sqlCommand.Parameters.AddWithValue("@EIARACPLAKA", Kirp(b.EiAracPlaka, 15));
        sqlCommand.Parameters.AddWithValue("@EIDORSEPLAKA", Kirp(b.EiDorsePlaka, 20));
        sqlCommand.Parameters.AddWithValue("@EISOFORADISOYADI", Kirp(b.EiSoforAdSoyad, 20));
        sqlCommand.Parameters.AddWithValue("@EISOFORID", Kirp(b.EiSoforId, 20));
        sqlCommand.Parameters.AddWithValue("@EITESLIMATTANIM", Kirp(b.EiTeslimatTanim, 50));
        sqlCommand.Parameters.AddWithValue("@EITESLIMATADRES", Kirp(b.EiTeslimatAdres, 250));
        sqlCommand.Parameters.AddWithValue("@EITESLIMATILCE", Kirp(b.EiTeslimatIlce, 30));
        sqlCommand.Parameters.AddWithValue("@EITESLIMATIL", Kirp(b.EiTeslimatIl, 30));
        sqlCommand.Parameters.AddWithValue("@EITESLIMATULKE", Kirp(b.EiTeslimatUlke, 50));
        sqlCommand.Parameters.AddWithValue("@EITASIYICIPOSTAKUTUSU", Kirp(b.EiTasiyiciPostaKutusu, 10));
        sqlCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills b in place with the detail fields for b.FatId, so FatId must already be set. With no
    /// detail row b is left unchanged. EDEVLETDURUM NULL becomes 0, while the two other status
    /// columns stay null.
    /// </summary>
    public static void DetayBilgileriOku(FaturaBaslik b)
    {
        DataTable dataTable = SpHelper.SorguTablo("SELECT ISNULL(EFATURAACIKLAMA,'') EFATURAACIKLAMA, ISNULL(ONLINE_WEBADRES,'') ONLINE_WEBADRES,\r\n                     ISNULL(EFATURA_IBAN,'') EFATURA_IBAN,\r\n                     ISNULL(EFATNO,'') EFATNO, EFATTURU, EFATURADURUM, EDEVLETDURUM,\r\n                     ISNULL(EDEVLET_ILETIMYONTEMI,'') EDEVLET_ILETIMYONTEMI,\r\n                     ISNULL(EFATURA_PKUTUSU,'') EFATURA_PKUTUSU,\r\n                     ISNULL(EFATURA_KABULREDNOTU,'') EFATURA_KABULREDNOTU,\r\n                     ISNULL(EI_SATICIVKNO,'') EI_SATICIVKNO, ISNULL(EI_SATICIUNVAN,'') EI_SATICIUNVAN,\r\n                     ISNULL(EI_ALICIVKNO,'') EI_ALICIVKNO, ISNULL(EI_ALICIUNVAN,'') EI_ALICIUNVAN,\r\n                     ISNULL(EI_ISLEMBASLATANVKNO,'') EI_ISLEMBASLATANVKNO, ISNULL(EI_ISLEMBASLATANUNVAN,'') EI_ISLEMBASLATANUNVAN,\r\n                     ISNULL(EI_TASIYICIVKNO,'') EI_TASIYICIVKNO, ISNULL(EI_TASIYICIUNVAN,'') EI_TASIYICIUNVAN,\r\n                     ISNULL(EI_ARACPLAKA,'') EI_ARACPLAKA, ISNULL(EI_DORSEPLAKA,'') EI_DORSEPLAKA,\r\n                     ISNULL(EI_ARACSOFORADISOYADI,'') EI_ARACSOFORADISOYADI, ISNULL(EI_ARACSOFORID,'') EI_ARACSOFORID,\r\n                     ISNULL(EI_TESLIMATTANIM,'') EI_TESLIMATTANIM, ISNULL(EI_TESLIMATADRES,'') EI_TESLIMATADRES,\r\n                     ISNULL(EI_TESLIMATILCE,'') EI_TESLIMATILCE, ISNULL(EI_TESLIMATIL,'') EI_TESLIMATIL,\r\n                     ISNULL(EI_TESLIMATULKE,'') EI_TESLIMATULKE, ISNULL(EI_TASIYICIPOSTAKUTUSU,'') EI_TASIYICIPOSTAKUTUSU\r\n              FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@F", ("@F", b.FatId));
        if (dataTable.Rows.Count == 0)
        {
            return;
        }

        DataRow dataRow = dataTable.Rows[0];
        b.EFaturaAciklama = dataRow.Str("EFATURAACIKLAMA");
        b.WebAdresi = dataRow.Str("ONLINE_WEBADRES");
        b.Iban = dataRow.Str("EFATURA_IBAN");
        b.EFatNo = dataRow.Str("EFATNO");
        int? efatTuru = ((dataRow["EFATTURU"] != DBNull.Value) ? new int?(dataRow.Tam("EFATTURU")) : null);
        b.EfatTuru = efatTuru;
        int? efaturaDurum = ((dataRow["EFATURADURUM"] != DBNull.Value) ? new int?(dataRow.Tam("EFATURADURUM")) : null);
        b.EfaturaDurum = efaturaDurum;
        b.EDevletDurum = ((dataRow["EDEVLETDURUM"] != DBNull.Value) ? dataRow.Tam("EDEVLETDURUM") : 0);
        b.EdevletIletimYontemi = dataRow.Str("EDEVLET_ILETIMYONTEMI");
        b.EfaturaPkutusu = dataRow.Str("EFATURA_PKUTUSU");
        b.RedAciklama = dataRow.Str("EFATURA_KABULREDNOTU");
        b.EiSaticiVkno = dataRow.Str("EI_SATICIVKNO");
        b.EiSaticiUnvan = dataRow.Str("EI_SATICIUNVAN");
        b.EiAliciVkno = dataRow.Str("EI_ALICIVKNO");
        b.EiAliciUnvan = dataRow.Str("EI_ALICIUNVAN");
        b.EiIslemBaslatanVkno = dataRow.Str("EI_ISLEMBASLATANVKNO");
        b.EiIslemBaslatanUnvan = dataRow.Str("EI_ISLEMBASLATANUNVAN");
        b.EiTasiyiciVkno = dataRow.Str("EI_TASIYICIVKNO");
        b.EiTasiyiciUnvan = dataRow.Str("EI_TASIYICIUNVAN");
        b.EiAracPlaka = dataRow.Str("EI_ARACPLAKA");
        b.EiDorsePlaka = dataRow.Str("EI_DORSEPLAKA");
        b.EiSoforAdSoyad = dataRow.Str("EI_ARACSOFORADISOYADI");
        b.EiSoforId = dataRow.Str("EI_ARACSOFORID");
        b.EiTeslimatTanim = dataRow.Str("EI_TESLIMATTANIM");
        b.EiTeslimatAdres = dataRow.Str("EI_TESLIMATADRES");
        b.EiTeslimatIlce = dataRow.Str("EI_TESLIMATILCE");
        b.EiTeslimatIl = dataRow.Str("EI_TESLIMATIL");
        b.EiTeslimatUlke = dataRow.Str("EI_TESLIMATULKE");
        b.EiTasiyiciPostaKutusu = dataRow.Str("EI_TASIYICIPOSTAKUTUSU");
    }

    /// <summary>
    /// Reads the extra tax rows of an invoice in insert order. The definition is LEFT joined, so a
    /// row whose VERGIID has no definition returns empty Kodu and Tip 0.
    /// </summary>
    public static List<FaturaVergiSatiri> VergiSatirlariOku(int fatId)
    {
        List<FaturaVergiSatiri> list = new List<FaturaVergiSatiri>();
        DataTable dataTable = SpHelper.SorguTablo("SELECT FV.FATURAVERGIID, FV.VERGIID, ISNULL(FV.ACIKLAMA,'') ACIKLAMA, ISNULL(FV.ORAN,0) ORAN,\r\n                     ISNULL(KM.KODU,'') KODU, ISNULL(KM.TIP,0) TIP\r\n              FROM FATURAVERGI FV WITH (NOLOCK)\r\n              LEFT JOIN KDVMUAFTANIM KM WITH (NOLOCK) ON FV.VERGIID = KM.ID\r\n              WHERE FV.FATID=@F ORDER BY FV.FATURAVERGIID", ("@F", fatId));
        foreach (DataRow row in dataTable.Rows)
        {
            list.Add(new FaturaVergiSatiri
            {
                FaturaVergiId = row.Tam("FATURAVERGIID"),
                VergiId = row.Tam("VERGIID"),
                Tip = row.Tam("TIP"),
                Kodu = row.Str("KODU"),
                Aciklama = row.Str("ACIKLAMA"),
                Oran = row.Ondalik("ORAN")
            });
        }

        return list;
    }

    /// <summary>
    /// Replaces the invoice's tax rows: deletes them all, then inserts one per item, so an empty
    /// list clears them. Descriptions are cut to 50 characters.
    /// </summary>
    private static void VergiSatirlariYaz(SqlConnection con, SqlTransaction tran, int fatId, IReadOnlyList<FaturaVergiSatiri> satirlar)
    {
        SqlCommand sqlCommand = new SqlCommand("DELETE FROM FATURAVERGI WHERE FATID=@F", con, tran);
        sqlCommand.Parameters.Add(new SqlParameter("@F", fatId));
        sqlCommand.ExecuteNonQuery();
        foreach (FaturaVergiSatiri satir in satirlar)
        {
            SqlCommand sqlCommand2 = new SqlCommand("INSERT INTO FATURAVERGI (FATID, VERGIID, ACIKLAMA, ORAN) VALUES (@F, @V, @A, @O)", con, tran);
            sqlCommand2.Parameters.AddWithValue("@F", fatId);
            sqlCommand2.Parameters.AddWithValue("@V", satir.VergiId);
            sqlCommand2.Parameters.AddWithValue("@A", Kirp(satir.Aciklama, 50));
            sqlCommand2.Parameters.AddWithValue("@O", (double)satir.Oran);
            sqlCommand2.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads waybill references in insert order; a NULL date becomes today.
    /// </summary>
    public static List<FaturaIrsaliyeSatiri> IrsaliyeSatirlariOku(int fatId)
    {
        List<FaturaIrsaliyeSatiri> list = new List<FaturaIrsaliyeSatiri>();
        foreach (DataRow row in SpHelper.SorguTablo("SELECT ISNULL(IRSALIYENO,'') IRSALIYENO, IRSALIYETARIHI\r\n              FROM FATURAIRSALIYE WITH (NOLOCK) WHERE FATID=@F ORDER BY FATIRSID", ("@F", fatId)).Rows)
        {
            DateTime? dateTime = Tarih(row, "IRSALIYETARIHI");
            list.Add(new FaturaIrsaliyeSatiri
            {
                IrsaliyeNo = row.Str("IRSALIYENO"),
                IrsaliyeTarihi = dateTime ?? DateTime.Today
            });
        }

        return list;
    }

    /// <summary>
    /// Same delete-then-insert replacement as VergiSatirlariYaz; waybill numbers are cut to 50
    /// characters and dates to the day.
    /// </summary>
    private static void IrsaliyeSatirlariYaz(SqlConnection con, SqlTransaction tran, int fatId, IReadOnlyList<FaturaIrsaliyeSatiri> satirlar)
    {
        SqlCommand sqlCommand = new SqlCommand("DELETE FROM FATURAIRSALIYE WHERE FATID=@F", con, tran);
        sqlCommand.Parameters.Add(new SqlParameter("@F", fatId));
        sqlCommand.ExecuteNonQuery();
        foreach (FaturaIrsaliyeSatiri satir in satirlar)
        {
            SqlCommand sqlCommand2 = new SqlCommand("INSERT INTO FATURAIRSALIYE (FATID, IRSALIYENO, IRSALIYETARIHI) VALUES (@F, @N, @T)", con, tran);
            sqlCommand2.Parameters.AddWithValue("@F", fatId);
            sqlCommand2.Parameters.AddWithValue("@N", Kirp(satir.IrsaliyeNo, 50));
            sqlCommand2.Parameters.AddWithValue("@T", satir.IrsaliyeTarihi.Date);
            sqlCommand2.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds a stored-procedure command in the given transaction with a 60-second timeout, used
    /// for the two insert procedures.
    /// </summary>
    private static SqlCommand SpCmd(SqlConnection con, SqlTransaction tran, string sp)
    {
        return new SqlCommand(sp, con, tran)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 60
        };
    }

    /// <summary>
    /// Cuts s to at most n characters: ("ABCDEF", 4) gives "ABCD". s must not be null, since Length
    /// on null throws.
    /// </summary>
    private static string Kirp(string s, int n)
    {
        return (s.Length <= n) ? s : s.Substring(0, n);
    }

    /// <summary>
    /// Prepares free text for the LIKE filters built as strings. Null becomes empty, the text is
    /// trimmed, each single quote is doubled, and % and [ are removed; "  a'b%[c " becomes "a''bc".
    /// </summary>
    private static string Temizle(string q)
    {
        return (q ?? "").Trim().Replace("'", "''").Replace("%", "")
            .Replace("[", "");
    }

    /// <summary>
    /// Returns null when the column is absent from the result set or its value is DBNull, else
    /// converts the value to DateTime, so callers can read optional date columns without checking.
    /// </summary>
    private static DateTime? Tarih(DataRow r, string kolon)
    {
        return (!r.Table.Columns.Contains(kolon) || r[kolon] == DBNull.Value) ? ((DateTime?)null) : Convert.ToDateTime(r[kolon]);
    }
}
