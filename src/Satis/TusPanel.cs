/*
 * Reads and edits the button panel: groups (TUSGRUP rows) hold numbered slots (TUSSTOK rows), and
 * each slot may point at a stock item. All state lives in the database, and every group query is
 * scoped by the firm and branch ids of `Oturum.Kullanici`. Group lists come from the
 * `MOBIL_TUSGRUP` procedure, and group edits go through `MOBIL_TUSGRUPISLEM` with an operation
 * code. Slot editors call `SlotTamamla` before reading or assigning, so empty slots up to position
 * 100 exist. A deleted group is marked `SIL=-2` and `GrupGeriAl` resets it to 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Id and display name of one group, as returned by the group listing queries.
/// </summary>
public sealed record TusGrup(int Id, string Ad);
/// <summary>
/// One slot row for editing; a `StokId` of 0 means the slot is empty, because the query turns a
/// NULL `STOKID` into 0.
/// </summary>
public sealed record TusSlot(int TusStokId, int Sira, int StokId, string Adi, decimal SFiyat1, string Barkod);

/// <summary>TUS paneli sunucu işlemleri.</summary>
public static class TusServis
{
    public static List<TusGrup> Gruplar()
    {
        var k = Oturum.Kullanici;
        var l = new List<TusGrup>();
        // The filter is passed as text to the procedure; only the integer firm and branch ids are
        // interpolated into it.
        var p = $"AND FIRMAID={k.FirmaId} AND SUBEID={k.SubeId} "
              + $"AND ISNULL(SIL,0)<>-2 ORDER BY ISNULL(SIRA,99), TUSGRUPID";
        foreach (DataRow r in SpHelper.SpTablo("MOBIL_TUSGRUP",
            ("@LIMIT", "100"), ("@PARAMETRE", p)).Rows)
            l.Add(new TusGrup(DrUzanti.Tam(r, "TUSGRUPID"), DrUzanti.Str(r, "TUSGRUPADI", "Grup")));
        return l;
    }

    /// <summary>Bir gruba atanmış stoklar.</summary>
    public static List<StokBilgi> Stoklar(int tusGrupId)
    {
        var k = Oturum.Kullanici;
        var l = new List<StokBilgi>();
        // The inner join drops empty slots and slots whose stock is deleted or belongs to another
        // firm. Ordering uses the raw `ts.SIRA`, so in SQL Server NULL positions sort first even
        // though they are returned as 0.
        foreach (DataRow r in SpHelper.SorguTablo(@"
            SELECT ts.STOKID, ISNULL(ts.SIRA,0) AS SIRA, s.ADI, ISNULL(s.SFIYAT1,0) AS SFIYAT1,
                     ISNULL(s.SFIYAT2,0) AS SFIYAT2, ISNULL(s.SFIYAT3,0) AS SFIYAT3,
                     LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL'))) AS SDOVIZ1,
                     LTRIM(RTRIM(ISNULL(s.SDOVIZ2,'TL'))) AS SDOVIZ2,
                     LTRIM(RTRIM(ISNULL(s.SDOVIZ3,'TL'))) AS SDOVIZ3,
                     s.BARKOD AS SBARKOD, ISNULL(s.BIRIM,'AD') AS BIRIM, ISNULL(s.SATISKDV,0) AS SATISKDV,
                     ISNULL(s.ETERAZI,0) AS ETERAZI
              FROM TUSSTOK ts WITH (NOLOCK)
              JOIN STOK s WITH (NOLOCK) ON ts.STOKID = s.STOKID AND s.FIRMAID=@FIRMAID
              WHERE ts.TUSGRUPID=@TUSGRUPID AND ISNULL(ts.AKTIF,1)=1
                AND ts.STOKID IS NOT NULL AND ISNULL(s.SIL,0)=0
              ORDER BY ts.SIRA",
            ("@TUSGRUPID", tusGrupId), ("@FIRMAID", k.FirmaId)).Rows)
            l.Add(new StokBilgi
            {
                StokId = DrUzanti.Tam(r, "STOKID"), Adi = DrUzanti.Str(r, "ADI"),
                Barkod = DrUzanti.Str(r, "SBARKOD"), Birim = DrUzanti.Str(r, "BIRIM", "AD"),
                SFiyat1 = DrUzanti.Ondalik(r, "SFIYAT1"), SFiyat2 = DrUzanti.Ondalik(r, "SFIYAT2"),
                SFiyat3 = DrUzanti.Ondalik(r, "SFIYAT3"),
                SDoviz1 = DrUzanti.Str(r, "SDOVIZ1", "TL"), SDoviz2 = DrUzanti.Str(r, "SDOVIZ2", "TL"),
                SDoviz3 = DrUzanti.Str(r, "SDOVIZ3", "TL"),
                SatisKdv = DrUzanti.Ondalik(r, "SATISKDV"), ETerazi = DrUzanti.Bool(r, "ETERAZI"),
                TusSira = DrUzanti.Tam(r, "SIRA"),
            });
        return l;
    }

    /// <summary>
    /// Runs one query for the group list and one per group. For example, 5 groups make 6 round
    /// trips. The result is keyed by group id.
    /// </summary>
    public static (List<TusGrup> Gruplar, Dictionary<int, List<StokBilgi>> Stoklar) TumunuGetir()
    {
        var g = Gruplar();
        var d = new Dictionary<int, List<StokBilgi>>();
        foreach (var gr in g)
            d[gr.Id] = Stoklar(gr.Id);
        return (g, d);
    }

    /// <summary>Bir grubun slotlarını <paramref name="hedef"/> sırasına kadar eksik sıralarla tamamlar.</summary>
    public static void SlotTamamla(int tusGrupId, int hedef = 100)
    {
        try
        {
            // Row numbers from `sys.all_objects` give 1..hedef, capped by that view's row count,
            // and only numbers above the group's current maximum `SIRA` are inserted. For example,
            // with max 40 and hedef 100, positions 41..100 are added as 60 empty active slots. If
            // the max is already at least hedef, nothing is inserted. Gaps below the max are never
            // filled.
            SpHelper.SorguCalistir(@"INSERT INTO TUSSTOK (TUSGRUPID, AKTIF, SIRA)
                  SELECT @TUSGRUPID, 1, n.N
                  FROM (SELECT TOP (@HEDEF) ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS N
                        FROM sys.all_objects) n
                  WHERE n.N > (SELECT ISNULL(MAX(SIRA), 0) FROM TUSSTOK WITH (NOLOCK)
                               WHERE TUSGRUPID = @TUSGRUPID)",
                ("@TUSGRUPID", tusGrupId), ("@HEDEF", hedef));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Bir grubun TÜM slotları — stoklu olsa bile (düzenleme içindir).</summary>
    public static List<TusSlot> SlotlariGetir(int tusGrupId)
    {
        var k = Oturum.Kullanici;
        // Pads first so the editing view always shows the full set of positions.
        SlotTamamla(tusGrupId);
        var l = new List<TusSlot>();
        // The LEFT JOIN keeps empty slots. A slot pointing at deleted stock keeps its `STOKID` but
        // gets an empty name and a price of 0. The barcode falls back to the slot's own `BARKOD`,
        // and ties on `SIRA` are broken by `TUSSTOKID`.
        foreach (DataRow r in SpHelper.SorguTablo(@"
            SELECT ts.TUSSTOKID, ISNULL(ts.SIRA,0) AS SIRA, ISNULL(ts.STOKID,0) AS STOKID,
                     ISNULL(s.ADI,'') AS ADI, ISNULL(s.SFIYAT1,0) AS SFIYAT1,
                     ISNULL(s.BARKOD, ISNULL(ts.BARKOD,'')) AS BARKOD
              FROM TUSSTOK ts WITH (NOLOCK)
              LEFT JOIN STOK s WITH (NOLOCK) ON ts.STOKID = s.STOKID AND s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0)=0
              WHERE ts.TUSGRUPID=@TUSGRUPID AND ISNULL(ts.AKTIF,1)=1
              ORDER BY ts.SIRA, ts.TUSSTOKID",
            ("@TUSGRUPID", tusGrupId), ("@FIRMAID", k.FirmaId)).Rows)
            l.Add(new TusSlot(DrUzanti.Tam(r, "TUSSTOKID"), DrUzanti.Tam(r, "SIRA"),
                DrUzanti.Tam(r, "STOKID"), DrUzanti.Str(r, "ADI"), DrUzanti.Ondalik(r, "SFIYAT1"),
                DrUzanti.Str(r, "BARKOD")));
        return l;
    }

    /// <summary>
    /// A null barcode is stored as an empty string.
    /// </summary>
    public static void SlotAta(int tusStokId, int stokId, string barkod) =>
        SpHelper.SorguCalistir("UPDATE TUSSTOK SET STOKID=@STOKID, BARKOD=@BARKOD WHERE TUSSTOKID=@TUSSTOKID",
            ("@STOKID", stokId), ("@BARKOD", barkod ?? ""), ("@TUSSTOKID", tusStokId));

    /// <summary>
    /// Sets `STOKID` to NULL, which every other query here reads as empty through `ISNULL(...,0)`.
    /// </summary>
    public static void SlotTemizle(int tusStokId) =>
        SpHelper.SorguCalistir("UPDATE TUSSTOK SET STOKID=NULL, BARKOD='' WHERE TUSSTOKID=@TUSSTOKID",
            ("@TUSSTOKID", tusStokId));

    /// <summary>
    /// A single UPDATE joins each of the two rows to the other. Both rows read pre-update values,
    /// so the contents swap without a temporary. If A equals B, the row is matched to itself and
    /// nothing changes.
    /// </summary>
    public static void SlotTakas(int tusStokIdA, int tusStokIdB) =>
        SpHelper.SorguCalistir(@"UPDATE t SET t.STOKID = k.STOKID, t.BARKOD = k.BARKOD
              FROM TUSSTOK t JOIN TUSSTOK k
                ON (t.TUSSTOKID=@A AND k.TUSSTOKID=@B) OR (t.TUSSTOKID=@B AND k.TUSSTOKID=@A)",
            ("@A", tusStokIdA), ("@B", tusStokIdB));

    /// <summary>
    /// Pads the target group, then takes its first empty slot by position. If there is none, it
    /// returns false and changes nothing. Otherwise one batch fills the target with the caller's
    /// stock id and barcode and then clears the source slot.
    /// </summary>
    public static bool SlotBaskaGrubaTasi(int kaynakTusStokId, int hedefGrupId, int stokId, string barkod)
    {
        SlotTamamla(hedefGrupId);
        var uygun = SpHelper.Skaler(@"SELECT TOP 1 TUSSTOKID FROM TUSSTOK WITH (NOLOCK)
              WHERE TUSGRUPID=@G AND ISNULL(AKTIF,1)=1 AND ISNULL(STOKID,0)=0
              ORDER BY SIRA, TUSSTOKID", ("@G", hedefGrupId));
        if (uygun is null)
            return false;
        SpHelper.SorguCalistir(@"UPDATE TUSSTOK SET STOKID=@STOKID, BARKOD=@BARKOD WHERE TUSSTOKID=@HEDEF;
              UPDATE TUSSTOK SET STOKID=NULL, BARKOD='' WHERE TUSSTOKID=@KAYNAK;",
            ("@STOKID", stokId), ("@BARKOD", barkod ?? ""),
            ("@HEDEF", Convert.ToInt32(uygun)), ("@KAYNAK", kaynakTusStokId));
        return true;
    }

    /// <summary>O anki oturumun tüm TUS gruplarında atanmış stokların haritası:
    /// STOKID → "Grup1, Grup2" (aynı ürün birden fazla grupta olabilir).</summary>
    public static Dictionary<int, string> AtanmisStoklar()
    {
        var k = Oturum.Kullanici;
        var m = new Dictionary<int, string>();
        // Covers only active slots holding a stock id above 0, in groups of the current firm and
        // branch that are not deleted.
        foreach (DataRow r in SpHelper.SorguTablo(@"
            SELECT ts.STOKID, g.TUSGRUPADI
              FROM TUSSTOK ts WITH (NOLOCK)
              JOIN TUSGRUP g WITH (NOLOCK) ON g.TUSGRUPID = ts.TUSGRUPID
              WHERE g.FIRMAID=@F AND g.SUBEID=@S AND ISNULL(g.SIL,0)<>-2
                AND ISNULL(ts.AKTIF,1)=1 AND ISNULL(ts.STOKID,0)>0",
            ("@F", k.FirmaId), ("@S", k.SubeId)).Rows)
        {
            var sid = DrUzanti.Tam(r, "STOKID");
            var grp = DrUzanti.Str(r, "TUSGRUPADI", "Grup");
            // Names are appended in query row order, and the query has no ORDER BY. For example,
            // stock 7 in groups "A" then "B" maps to "A, B". Two slots of the same group holding
            // the same stock add that group's name twice.
            m[sid] = m.TryGetValue(sid, out var mevcut) ? mevcut + ", " + grp : grp;
        }
        return m;
    }

    /// <summary>Bir gruptaki BOŞ slotlara liste halinde ürün atar. Dönüş: atanan ürün sayısı.</summary>
    public static int SlotlariTopluAta(int tusGrupId, IReadOnlyList<(int StokId, string Barkod)> stoklar)
    {
        // An empty list returns 0 before any padding or query.
        if (stoklar.Count == 0)
            return 0;
        SlotTamamla(tusGrupId);
        var bosIdler = new List<int>();
        // Fetches at most as many empty slot ids as there are items, lowest position first.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT TOP (@N) TUSSTOKID FROM TUSSTOK WITH (NOLOCK)
              WHERE TUSGRUPID=@G AND ISNULL(AKTIF,1)=1 AND ISNULL(STOKID,0)=0
              ORDER BY SIRA, TUSSTOKID", ("@N", stoklar.Count), ("@G", tusGrupId)).Rows)
            bosIdler.Add(DrUzanti.Tam(r, "TUSSTOKID"));
        // With 10 items and 4 empty slots, `adet` is 4. The first 4 items are written, items 5..10
        // are skipped, and 4 is returned. Each slot is updated in a separate statement.
        var adet = Math.Min(bosIdler.Count, stoklar.Count);
        for (var i = 0; i < adet; i++)
            SpHelper.SorguCalistir("UPDATE TUSSTOK SET STOKID=@STOKID, BARKOD=@BARKOD WHERE TUSSTOKID=@TUSSTOKID",
                ("@STOKID", stoklar[i].StokId), ("@BARKOD", stoklar[i].Barkod ?? ""), ("@TUSSTOKID", bosIdler[i]));
        return adet;
    }

    /// <summary>Grup sırasını liste sırasına göre kaydet.</summary>
    public static void GrupSiraKaydet(IReadOnlyList<TusGrup> sirali)
    {
        var k = Oturum.Kullanici;
        // Sends one `SIRA` call per group, and the position is the 1-based list index. For
        // example, the third group in the list gets 3.
        for (var i = 0; i < sirali.Count; i++)
            SpHelper.SpCalistir("MOBIL_TUSGRUPISLEM",
                ("@ISLEM", "SIRA"), ("@FIRMAID", k.FirmaId.ToString()), ("@SUBEID", k.SubeId.ToString()),
                ("@TUSGRUPID", sirali[i].Id.ToString()), ("@TUSGRUPADI", ""),
                ("@SIRA", (i + 1).ToString()));
    }

    public static void GrupEkle(string ad, int sira = 99)
    {
        var k = Oturum.Kullanici;
        // Uses operation `YENI` with group id "0". A null name becomes empty, and the name is
        // trimmed.
        SpHelper.SpCalistir("MOBIL_TUSGRUPISLEM",
            ("@ISLEM", "YENI"), ("@FIRMAID", k.FirmaId.ToString()), ("@SUBEID", k.SubeId.ToString()),
            ("@TUSGRUPID", "0"), ("@TUSGRUPADI", (ad ?? "").Trim()), ("@SIRA", sira.ToString()));
    }

    public static void GrupAdiGuncelle(int tusGrupId, string ad)
    {
        var k = Oturum.Kullanici;
        // Uses operation `AD` and sends the trimmed name for the given group.
        SpHelper.SpCalistir("MOBIL_TUSGRUPISLEM",
            ("@ISLEM", "AD"), ("@FIRMAID", k.FirmaId.ToString()), ("@SUBEID", k.SubeId.ToString()),
            ("@TUSGRUPID", tusGrupId.ToString()), ("@TUSGRUPADI", (ad ?? "").Trim()), ("@SIRA", "99"));
    }

    /// <summary>TUS grubu silme: grup silinmiş olarak işaretlenir ve <see cref="GrupGeriAl"/>
    /// ile geri getirilebilir. Slotlar silinmez.</summary>
    public static void GrupSil(int tusGrupId, string ad)
    {
        var k = Oturum.Kullanici;
        // Uses operation `SIL`; the log entry below is written only after this call returns.
        SpHelper.SpCalistir("MOBIL_TUSGRUPISLEM",
            ("@ISLEM", "SIL"), ("@FIRMAID", k.FirmaId.ToString()), ("@SUBEID", k.SubeId.ToString()),
            ("@TUSGRUPID", tusGrupId.ToString()), ("@TUSGRUPADI", ""), ("@SIRA", "99"));
        LogServis.Sil("TUSGRUP", tusGrupId, "TUS grubu silindi: " + ad);
    }

    /// <summary>Silinmiş TUS gruplarını listeler (SIL=-2).</summary>
    public static List<TusGrup> SilinenGruplar()
    {
        // Has the same query shape as `Gruplar` but keeps only rows with `SIL=-2`.
        var k = Oturum.Kullanici;
        var l = new List<TusGrup>();
        var p = $"AND FIRMAID={k.FirmaId} AND SUBEID={k.SubeId} "
              + $"AND ISNULL(SIL,0)=-2 ORDER BY ISNULL(SIRA,99), TUSGRUPID";
        foreach (DataRow r in SpHelper.SpTablo("MOBIL_TUSGRUP",
            ("@LIMIT", "100"), ("@PARAMETRE", p)).Rows)
            l.Add(new TusGrup(DrUzanti.Tam(r, "TUSGRUPID"), DrUzanti.Str(r, "TUSGRUPADI", "Grup")));
        return l;
    }

    public static void GrupGeriAl(int tusGrupId, string ad)
    {
        var k = Oturum.Kullanici;
        // Restores with a direct UPDATE scoped by firm and branch, so a matching id in another
        // branch is untouched. Setting `SIL` to 0 makes `Gruplar` list the group again.
        SpHelper.SorguCalistir("UPDATE TUSGRUP SET SIL=0 WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID AND TUSGRUPID=@TUSGRUPID",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId), ("@TUSGRUPID", tusGrupId));
        LogServis.Ekle("TUSGRUP", tusGrupId, "TUS grubu geri alındı: " + ad);
    }
}
