/*
 * Moves every reference to one account or stock card (the source, @K) onto another (the target,
 * @H) across several document types, driven by two definition tables. Listele builds one SELECT
 * per definition that finds company documents whose header or line columns hold the source. Aktar
 * takes the documents the user selected and rewrites those columns in one transaction, then writes
 * a log entry on both cards. A document's TurNo is its index in the array Turler returns, so
 * listing and transfer must use the same stok flag. The remaining methods are lookups and updates
 * scoped to the session's company.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Bir operasyon türünün (fatura, sipariş ...) aktarım şablonu.</summary>
public sealed class AktarimTanim
{
    /// <summary>
    /// Every string here is pasted unquoted into SQL text. Tarih, No, Tutar and Aciklama are
    /// expressions over the header alias H and go straight into Listele's SELECT list. Tutar is
    /// read only for account definitions.
    /// </summary>
    public AktarimTanim(string ad, string tablo, string id, string tarih, string no, string tutar, string aciklama,
        string[] kolonlar, AktarimDetay[] detaylar)
    {
        Ad = ad; Tablo = tablo; Id = id; Tarih = tarih; No = no; Tutar = tutar; Aciklama = aciklama;
        Kolonlar = kolonlar; Detaylar = detaylar;
    }

    public string Ad { get; }
    public string Tablo { get; }
    public string Id { get; }
    public string Tarih { get; }
    public string No { get; }
    public string Tutar { get; }
    public string Aciklama { get; }
    /// <summary>Ana tablodaki hesap/cari/stok kolonları.</summary>
    public string[] Kolonlar { get; }
    /// <summary>Satır tabloları; EkSet, güncellenen satırlara eklenen ek SET ifadeleridir.</summary>
    public AktarimDetay[] Detaylar { get; }
}
public sealed record AktarimDetay(string Tablo, string Fk, string[] Kolonlar, string? Miktar, string[]? EkSet);

/// <summary>Listelenebilir/aktarılabilir tek belge.</summary>
public sealed class AktarimBelge
{
    /// <summary>
    /// Index into the array returned by Turler(stok); Aktar uses it to find the definition again,
    /// so it is only valid for the stok flag that produced it.
    /// </summary>
    public int TurNo { get; init; }
    public string Tur { get; init; } = "";
    public int Id { get; init; }
    public DateTime? Tarih { get; init; }
    public string No { get; init; } = "";
    public string Aciklama { get; init; } = "";
    /// <summary>
    /// Header total for accounts; summed line quantity of the source stock for stock.
    /// </summary>
    public decimal Deger { get; init; }
    public bool Silinmis { get; init; }
}

/// <summary>
/// Masaüstü «Hareket Aktarımı» — tanımlar listedeki gibi yerinde toplu güncelleme yapar. Okumalar NOLOCK.
/// </summary>
public static class HareketAktarimServis
{
    /// <summary>
    /// Account definitions. Entries with an empty Detaylar match and update header columns only.
    /// </summary>
    private static readonly AktarimTanim[] HesapTurleri = new[]
    {
        new AktarimTanim("Fatura", "FATURA", "FATID", "H.TARIH", "H.FATNO", "H.GTOPLAM", "H.UNVANI",
            new[] { "FISHESAPID", "FISHESAPID2", "HESAPID", "ODEMEHESAPID", "ODEMEHESAPID2", "INDHESAPID", "CARIID2" },
            new[] { new AktarimDetay("FATISL", "FATID", new[] { "HESAPID" }, null, null) }),
        new AktarimTanim("Muhasebe Fişi", "MUH_FIS", "FISID", "H.TARIH", "H.FISNO", "H.TOPLAM", "H.ACIKLAMA",
            new[] { "FISHESAPID", "FISHESAPID2", "KARSIHESAPID" },
            new[] { new AktarimDetay("MUH_HESAPISL", "FISID", new[] { "HESAPID", "CKARSIHESAPID" }, null, null) }),
        new AktarimTanim("Satış Fişi", "TUKETIMFIS", "DEPOFISID", "H.TARIH", "H.ENO", "H.TOPLAM",
            "ISNULL(H.ISLEM,'')+' '+ISNULL(H.ACIKLAMA,'')", new[] { "HESAPID", "KHESAPID", "NAKITHESAPID", "KKARTIHESAPID", "CARIID" }, Array.Empty<AktarimDetay>()),
        new AktarimTanim("Çek / Senet", "CEKLER", "CEKID", "ISNULL(H.TARIH,H.VADE)", "H.CEKNO", "H.TLTUTAR", "H.NOTLAR",
            new[] { "HESAPID", "CEKHESAPID", "SONHESAPID", "SONCEKHESAPID" }, Array.Empty<AktarimDetay>()),
        new AktarimTanim("Sipariş", "SIPARIS", "SIPARISID", "H.TARIH", "H.ENO", "H.TTUTAR", "H.ACIKLAMA",
            new[] { "HESAPID" }, Array.Empty<AktarimDetay>()),
        new AktarimTanim("Servis Formu", "SERVISFORM", "SERVISFORMID", "H.TARIH", "H.FORMNO", "H.NETTOPLAM", "H.UNVANI",
            new[] { "CARIID" }, Array.Empty<AktarimDetay>()),
        new AktarimTanim("Araç Kabul", "ARACKABUL", "ARACKABULID", "H.TARIH", "H.FORMNO", "H.NETTOPLAM", "H.UNVANI",
            new[] { "CARIID" }, Array.Empty<AktarimDetay>()),
    };

    /// <summary>
    /// Shared by several stock definitions; it copies only the target's barcode, while the invoice
    /// line definition also copies its code.
    /// </summary>
    private static readonly string[] BarkodSet = { "BARKOD=@HBARKOD" };
    /// <summary>
    /// Stock definitions have no header columns, so matching and updating go only through line
    /// tables. Listele reads Detaylar[0] for the quantity, so each entry needs at least one line
    /// table.
    /// </summary>
    private static readonly AktarimTanim[] StokTurleri = new[]
    {
        new AktarimTanim("Fatura", "FATURA", "FATID", "H.TARIH", "H.FATNO", "", "H.UNVANI", Array.Empty<string>(),
            new[] { new AktarimDetay("FATISL", "FATID", new[] { "STOKID" }, "ADET", new[] { "BARKOD=@HBARKOD", "KODU=@HKODU" }) }),
        new AktarimTanim("Depo Fişi", "DEPOFIS", "DEPOFISID", "H.TARIH", "H.ENO", "", "ISNULL(H.ISLEM,'')+' '+ISNULL(H.ACIKLAMA,'')", Array.Empty<string>(),
            new[] { new AktarimDetay("DEPOFISISL", "DEPOFISID", new[] { "STOKID" }, "MIKTAR", BarkodSet) }),
        new AktarimTanim("Satış Fişi", "TUKETIMFIS", "DEPOFISID", "H.TARIH", "H.ENO", "", "ISNULL(H.ISLEM,'')+' '+ISNULL(H.ACIKLAMA,'')", Array.Empty<string>(),
            new[] { new AktarimDetay("TUKETIMFISISL", "DEPOFISID", new[] { "STOKID" }, "MIKTAR", BarkodSet) }),
        new AktarimTanim("Sipariş", "SIPARIS", "SIPARISID", "H.TARIH", "H.ENO", "", "H.ACIKLAMA", Array.Empty<string>(),
            new[] { new AktarimDetay("SIPARISDETAY", "SIPARISID", new[] { "STOKID" }, "MIKTAR", BarkodSet) }),
        new AktarimTanim("Servis Formu", "SERVISFORM", "SERVISFORMID", "H.TARIH", "H.FORMNO", "", "H.UNVANI", Array.Empty<string>(),
            new[] { new AktarimDetay("SERVISPARCA", "SERVISFORMID", new[] { "STOKID" }, "MIKTAR", BarkodSet) }),
        new AktarimTanim("Araç Kabul", "ARACKABUL", "ARACKABULID", "H.TARIH", "H.FORMNO", "", "H.UNVANI", Array.Empty<string>(),
            new[] { new AktarimDetay("ARACKABULPARCA", "ARACKABULID", new[] { "STOKID" }, "MIKTAR", null) }),
    };

    /// <summary>
    /// Returns the shared static arrays themselves.
    /// </summary>
    public static AktarimTanim[] Turler(bool stok) => stok ? StokTurleri : HesapTurleri;

    private static string Eslesme(AktarimTanim t) =>
        string.Join(" OR ", t.Kolonlar.Select(c => $"H.{c}=@K")
            .Concat(t.Detaylar.Select(d => $"EXISTS(SELECT 1 FROM {d.Tablo} D WITH (NOLOCK) WHERE D.{d.Fk}=H.{t.Id} AND " +
                $"({string.Join(" OR ", d.Kolonlar.Select(c => $"D.{c}=@K"))}))")));

    /// <summary>Bir varlığı kullanan belgeler (silinmiş işaretliler dahil); firmanın tüm belgelerine bakar.</summary>
    public static List<AktarimBelge> Listele(bool stok, int kaynakId, DateTime? t1, DateTime? t2, List<string> uyarilar)
    {
        var f = Oturum.Kullanici!;
        var sonuc = new List<AktarimBelge>();
        var turler = Turler(stok);
        for (int say = 0; say < turler.Length; say++)
        {
            var t = turler[say];
            // For stock, the value is the quantity on the source's lines only; the STOKID filter
            // is fixed and nulls count as 0. Example: lines of 3 and 2 give 5.
            string deger = stok
                ? $"(SELECT SUM(ISNULL(D.{t.Detaylar[0].Miktar},0)) FROM {t.Detaylar[0].Tablo} D WITH (NOLOCK) WHERE D.{t.Detaylar[0].Fk}=H.{t.Id} AND D.STOKID=@K)"
                : $"ISNULL({t.Tutar},0)";
            // Filters only when both bounds are given. The upper bound is the start of the next
            // day, so all of T2 is included; T2 on the 5th gives < 6th 00:00.
            string tarih = t1.HasValue && t2.HasValue ? $" AND {t.Tarih}>=@T1 AND {t.Tarih}<DATEADD(day,1,@T2)" : "";
            string sql = $@"SELECT H.{t.Id} AS ID, {t.Tarih} AS TARIH, CONVERT(nvarchar(60), {t.No}) AS NO,
                          CONVERT(nvarchar(250), {t.Aciklama}) AS ACIKLAMA, CONVERT(float, {deger}) AS DEGER,
                          ISNULL(H.SIL,0) AS SIL
                   FROM {t.Tablo} H WITH (NOLOCK)
                   WHERE H.FIRMAID=@F{tarih} AND ({Eslesme(t)})";
            // A failing definition adds "Ad: message" to uyarilar and the loop continues with the
            // other types.
            try
            {
                // Both date parameters are always bound, as DBNull when absent, even if the SQL
                // does not use them.
                var dt = SpHelper.SorguTablo(sql, ("@F", f.FirmaId), ("@K", kaynakId), ("@T1", (object?)t1?.Date ?? DBNull.Value), ("@T2", (object?)t2?.Date ?? DBNull.Value));
                foreach (DataRow r in dt.Rows)
                {
                    sonuc.Add(new AktarimBelge
                    {
                        TurNo = say, Tur = t.Ad, Id = r.Tam("ID"),
                        Tarih = r["TARIH"] == DBNull.Value ? null : Convert.ToDateTime(r["TARIH"]),
                        No = r.Str("NO").Trim(), Aciklama = r.Str("ACIKLAMA").Trim(), Deger = r.Ondalik("DEGER"),
                        Silinmis = r.Tam("SIL") != 0,
                    });
                }
            }
            catch (Exception ex) { uyarilar.Add(t.Ad + ": " + ex.Message); }
        }
        // Undated documents sort first, then by type name and id.
        return sonuc.OrderBy(b => b.Tarih ?? DateTime.MinValue).ThenBy(b => b.Tur).ThenBy(b => b.Id).ToList();
    }

    /// <summary>Seçilen belgelerde kaynağı hedefle değiştirir (tek islem). Önce ana tablo, sonra satırlar.</summary>
    public static int Aktar(bool stok, int kaynakId, int hedefId, IReadOnlyCollection<AktarimBelge> belgeler, string kaynakAd, string hedefAd)
    {
        // Ids must be positive and distinct before anything is read or changed.
        if (kaynakId <= 0 || hedefId <= 0 || kaynakId == hedefId) throw new InvalidOperationException("Kaynak ve hedef farklı olmalı.");
        if (belgeler.Count == 0) return 0;
        var f = Oturum.Kullanici!;
        var turler = Turler(stok);
        string hKodu = "", hBarkod = "";
        // The target card's code and barcode are read before the transaction opens and are bound
        // as @HKODU and @HBARKOD. For accounts both stay empty strings but are still passed.
        if (stok)
        {
            var sd = SpHelper.SorguTablo("SELECT ISNULL(KODU,'') KODU, ISNULL(BARKOD,'') BARKOD FROM STOK WITH (NOLOCK) WHERE STOKID=@H AND FIRMAID=@F",
                ("@H", hedefId), ("@F", f.FirmaId));
            if (sd.Rows.Count == 0) throw new InvalidOperationException("Hedef stok kartı bulunamadı.");
            hKodu = sd.Rows[0].Str("KODU");
            hBarkod = sd.Rows[0].Str("BARKOD");
        }
        using var con = DbBaglanti.Ac(Oturum.Dize);
        using SqlTransaction tran = con.BeginTransaction();
        // Every statement gets the same five parameters and a 300-second timeout, and runs on the
        // shared connection and transaction.
        void Calistir(string sql)
        {
            using var c = new SqlCommand(sql, con, tran) { CommandTimeout = 300 };
            c.Parameters.AddWithValue("@K", kaynakId);
            c.Parameters.AddWithValue("@H", hedefId);
            c.Parameters.AddWithValue("@F", f.FirmaId);
            c.Parameters.AddWithValue("@HKODU", hKodu);
            c.Parameters.AddWithValue("@HBARKOD", hBarkod);
            c.ExecuteNonQuery();
        }
        try
        {
            // For each chunk, the header table is updated before its line tables.
            foreach (var grup in belgeler.GroupBy(b => b.TurNo))
            {
                var t = turler[grup.Key];
                // Duplicate ids are removed and the rest sent in IN lists of at most 500 integers;
                // 1200 ids run as 500, 500 and 200.
                foreach (var parca in grup.Select(b => b.Id).Distinct().Chunk(500))
                {
                    string ids = string.Join(',', parca);
                    // Each column is rewritten to itself unless it equals the source, so one
                    // UPDATE covers all header columns. Only rows of the session company change.
                    if (t.Kolonlar.Length > 0)
                        Calistir($"UPDATE {t.Tablo} SET " +
                            string.Join(", ", t.Kolonlar.Select(c => $"{c}=CASE WHEN {c}=@K THEN @H ELSE {c} END")) +
                            $" WHERE FIRMAID=@F AND {t.Id} IN ({ids})");
                    foreach (var d in t.Detaylar)
                        foreach (var c in d.Kolonlar)
                        {
                            // EkSet is applied only to rows whose column is being switched. For
                            // stock invoice lines, this copies the target's barcode and code onto
                            // those rows.
                            string ek = d.EkSet is { Length: > 0 } ? ", " + string.Join(", ", d.EkSet) : "";
                            // Line tables are filtered by company through the header subquery
                            // rather than by a column of their own.
                            Calistir($"UPDATE {d.Tablo} SET {c}=@H{ek} WHERE {c}=@K AND {d.Fk} IN ({ids}) " +
                                $"AND {d.Fk} IN (SELECT {t.Id} FROM {t.Tablo} WHERE FIRMAID=@F AND {t.Id} IN ({ids}))");
                        }
                }
            }
            // On any failure the rollback is attempted, any rollback error is swallowed, and the
            // original exception is rethrown.
            tran.Commit();
        }
        catch { try { tran.Rollback(); } catch { } throw; }
        // Logging happens after commit, outside the transaction. The summary counts the passed
        // documents per type name, e.g. "3 Fatura, 1 Sipariş", not the rows changed.
        string tabloAdi = stok ? "STOK" : "MUH_HESAP";
        var ozet = string.Join(", ", belgeler.GroupBy(b => b.Tur).Select(g => $"{g.Count()} {g.Key}"));
        LogServis.Yaz(tabloAdi, "AKTARIM", $"Hareket aktarıldı → {hedefAd} (ID {hedefId}): {ozet}", kaynakId);
        LogServis.Yaz(tabloAdi, "AKTARIM", $"Hareket alındı ← {kaynakAd} (ID {kaynakId}): {ozet}", hedefId);
        return belgeler.Count;
    }

    /// <summary>
    /// Runs a full undated listing and discards its warnings. Documents flagged as deleted are
    /// counted too.
    /// </summary>
    public static int KalanBelge(bool stok, int kaynakId) =>
        Listele(stok, kaynakId, null, null, new List<string>()).Count;

    /// <summary>
    /// Flags the card as passive (SIL=-1) rather than deleting it. Izle is taken before the update
    /// and DuzeltLogla is called after it.
    /// </summary>
    public static void Pasiflestir(bool stok, int id)
    {
        var f = Oturum.Kullanici!;
        string tablo = stok ? "STOK" : "MUH_HESAP";
        string idKolon = stok ? "STOKID" : "HESAPID";
        var iz = Data.LogServis.Izle(tablo, idKolon, id);
        SpHelper.SorguCalistir($"UPDATE {tablo} SET SIL=-1, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE {idKolon}=@ID AND FIRMAID=@F",
            ("@U", f.NovaUserId), ("@ID", id), ("@F", f.FirmaId));
        iz.DuzeltLogla(null);
    }

    /// <summary>Hesabın tek/çok hesap bilgisi ve dövizi.</summary>
    public static (bool TekHesap, string Doviz) HesapBilgi(int hesapId)
    {
        // A missing account yields (true, "TL"). A null UCHESAP counts as 1, so TekHesap is true,
        // and a blank currency becomes TL.
        var dt = SpHelper.SorguTablo("SELECT ISNULL(UCHESAP,1) UCHESAP, LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) DOVIZ FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@H AND FIRMAID=@F",
            ("@H", hesapId), ("@F", Oturum.Kullanici!.FirmaId));
        if (dt.Rows.Count == 0) return (true, "TL");
        var doviz = dt.Rows[0].Str("DOVIZ");
        return (dt.Rows[0].Tam("UCHESAP") != 0, doviz.Length > 0 ? doviz : "TL");
    }

    /// <summary>
    /// An empty query returns the first 200 cards by name. Otherwise the name matches anywhere and
    /// code or barcode match as a prefix. Only SIL values 0 and -1 appear, shown as active or
    /// passive.
    /// </summary>
    public static DataTable StokAra(string metin) =>
        SpHelper.SorguTablo(@"SELECT TOP 200 STOKID, ISNULL(KODU,'') KODU, ISNULL(BARKOD,'') BARKOD, ISNULL(ADI,'') ADI, ISNULL(BIRIM,'') BIRIM,
                     CASE WHEN ISNULL(SIL,0)=0 THEN N'Aktif' ELSE N'Pasif' END DURUM
              FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0) IN (0,-1)
                AND (@Q='' OR ADI LIKE '%'+@Q+'%' OR KODU LIKE @Q+'%' OR BARKOD LIKE @Q+'%')
              ORDER BY ADI", ("@F", Oturum.Kullanici!.FirmaId), ("@Q", metin.Trim()));

    /// <summary>
    /// Returns "" when the card is not found for the company.
    /// </summary>
    public static string StokBirim(int stokId) =>
        SpHelper.Skaler("SELECT ISNULL(BIRIM,'') FROM STOK WITH (NOLOCK) WHERE STOKID=@S AND FIRMAID=@F",
            ("@S", stokId), ("@F", Oturum.Kullanici!.FirmaId)) as string ?? "";
}
