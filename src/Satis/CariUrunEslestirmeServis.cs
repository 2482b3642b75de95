/*
 * Stores and looks up per-company, per-supplier links between a supplier invoice line description
 * and a stock item or expense account, kept in CARI_URUN_ESLESTIRME. Normalize builds the
 * description key; Bul reads with it and Kaydet writes with it, so both must normalize the same
 * way. Kaydet keeps one row per company, cari and key. Bul returns that row's stock id, account
 * id, unit and multiplier. Listele adds display names, and Sil removes a row by id. Every query is
 * limited to the session user's FirmaId.
 */
namespace ElmeMex.Masaustu.Satis;

using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using System.Data;
using System.Globalization;
using System.Text;

/// <summary>
/// Tedarikçi fatura satırı açıklamasını (fatura kalemi adı) kalıcı olarak bir stok/masrafa bağlar.
/// Sonraki faturada aynı firma + aynı açıklama geldiğinde kalem tekrar "ürün seç/oluştur"a düşmez.
/// Açıklama harf/boşluk normalize edilerek saklanır; eşleşme otomatik, kullanıcı isterse elle değiştirir/siler.
/// </summary>
public static class CariUrunEslestirmeServis
{
    /// <summary>tr-TR UPPER + ardışık boşluk tekilleştirme — DB tarafındaki açıklamaNorm ile birebir uyumlu.</summary>
    public static string Normalize(string? s)
    {
        // Trimming comes before the Turkish uppercase, so "i" becomes "İ" and "ı" becomes "I". A
        // null input ends up as an empty string.
        s = (s ?? "").Trim().ToUpper(new CultureInfo("tr-TR"));
        var sb = new StringBuilder(s.Length);
        bool bosluk = false;
        foreach (char c in s)
        {
            // Each run of whitespace becomes one space, so " ab  \t c " gives "AB C". Since the
            // text is already trimmed, there is never a leading or trailing space.
            if (char.IsWhiteSpace(c)) { if (!bosluk) sb.Append(' '); bosluk = true; }
            else { sb.Append(c); bosluk = false; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A StokId or HesapId of 0 means that target is not set, because Bul maps NULL columns to 0.
    /// </summary>
    public sealed record Eslesme(int StokId, int HesapId, string Birim, decimal Carpan);

    /// <summary>Bu cari, bu açıklamayı daha önce hangi ürüne/masrafa bağladı? Yoksa null.</summary>
    public static Eslesme? Bul(int cariId, string? tedarikciAciklama)
    {
        string an = Normalize(tedarikciAciklama);
        // An empty or whitespace-only description never matches, just as Kaydet never stores one.
        if (an.Length == 0) return null;
        var k = Oturum.Kullanici;
        var dt = SpHelper.SorguTablo(@"SELECT TOP 1 ISNULL(STOKID,0) STOKID, ISNULL(HESAPID,0) HESAPID,
                     ISNULL(BIRIM,'') BIRIM, CARPAN
              FROM CARI_URUN_ESLESTIRME WITH (NOLOCK)
              WHERE FIRMAID=@F AND CARIID=@C AND ACIKLAMANORM=@A",
            ("@F", k.FirmaId), ("@C", cariId), ("@A", an));
        if (dt.Rows.Count == 0) return null;
        var dr = dt.Rows[0];
        // A NULL CARPAN defaults to 1, and any value of zero or below is also replaced by 1. The
        // returned multiplier is therefore always positive.
        decimal c = DrUzanti.Ondalik(dr, "CARPAN", 1m);
        return new Eslesme(DrUzanti.Tam(dr, "STOKID"), DrUzanti.Tam(dr, "HESAPID"), DrUzanti.Str(dr, "BIRIM"), c > 0 ? c : 1m);
    }

    /// <summary>Eşleşmeyi kaydet/güncelle. stokId veya hesapId'den biri dolu olmalı.</summary>
    public static void Kaydet(int cariId, string? tedarikciAciklama, int stokId, int hesapId, string? birim, decimal carpan)
    {
        string an = Normalize(tedarikciAciklama);
        if (an.Length == 0) return;
        // If neither a stock nor an account is given, the call returns without saving anything.
        if (stokId <= 0 && hesapId <= 0) return;
        if (carpan <= 0) carpan = 1m;
        var k = Oturum.Kullanici;
        // This updates the row if the key exists, otherwise it inserts one. Zero ids are stored as
        // NULL. An update writes both STOKID and HESAPID, so moving a link from a stock item to an
        // expense account clears the old target.
        SpHelper.SorguCalistir(@"IF EXISTS (SELECT 1 FROM CARI_URUN_ESLESTIRME WHERE FIRMAID=@F AND CARIID=@C AND ACIKLAMANORM=@A)
                UPDATE CARI_URUN_ESLESTIRME
                   SET STOKID=NULLIF(@S,0), HESAPID=NULLIF(@H,0), BIRIM=@B, CARPAN=@CP, EDIT_DATE=GETDATE()
                 WHERE FIRMAID=@F AND CARIID=@C AND ACIKLAMANORM=@A
              ELSE
                INSERT INTO CARI_URUN_ESLESTIRME (FIRMAID, CARIID, ACIKLAMANORM, STOKID, HESAPID, BIRIM, CARPAN)
                VALUES (@F, @C, @A, NULLIF(@S,0), NULLIF(@H,0), @B, @CP);",
            ("@F", k.FirmaId), ("@C", cariId), ("@A", an),
            ("@S", stokId), ("@H", hesapId), ("@B", birim ?? ""), ("@CP", carpan));
    }

    public sealed record Kayit(int Id, string CariAdi, string AciklamaNorm, string EslesenAdi,
                               string Birim, decimal Carpan, DateTime Tarih);

    /// <summary>
    /// Kayıtlı eşleştirmeleri listeler.
    /// cariId=0 ise tüm cariler; aksi halde yalnızca o carinin eşleştirmeleri.
    /// </summary>
    public static List<Kayit> Listele(int cariId = 0)
    {
        var k = Oturum.Kullanici;
        // The cari name uses UNVANI, treating an empty value as missing, and then falls back to
        // ACIKLAMA. The matched name comes from the stock item, then the account, and shows a
        // placeholder when neither join finds a row. Passing @C=0 turns off the cari filter. Rows
        // are ordered newest first by edit date, or by add date if there is no edit date.
        var dt = SpHelper.SorguTablo(@"SELECT ce.ID,
                     ISNULL(NULLIF(cari.UNVANI,''), ISNULL(cari.ACIKLAMA,'')) AS CARIADI,
                     ce.ACIKLAMANORM,
                     ISNULL(s.ADI, ISNULL(h.ACIKLAMA, '(silinmiş kayıt)')) AS ESLESENADI,
                     ISNULL(ce.BIRIM,'') AS BIRIM, ce.CARPAN,
                     ISNULL(ce.EDIT_DATE, ce.ADD_DATE) AS TARIH
              FROM CARI_URUN_ESLESTIRME ce WITH (NOLOCK)
              LEFT JOIN MUH_HESAP cari WITH (NOLOCK) ON cari.HESAPID = ce.CARIID AND cari.FIRMAID = ce.FIRMAID
              LEFT JOIN STOK s WITH (NOLOCK) ON s.STOKID = ce.STOKID AND s.FIRMAID = ce.FIRMAID
              LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID = ce.HESAPID AND h.FIRMAID = ce.FIRMAID
              WHERE ce.FIRMAID = @F AND (@C = 0 OR ce.CARIID = @C)
              ORDER BY TARIH DESC",
            ("@F", k.FirmaId), ("@C", cariId));
        return dt.Rows.Cast<DataRow>().Select(r => new Kayit(
            DrUzanti.Tam(r, "ID"),
            DrUzanti.Str(r, "CARIADI", "(Tanımsız)"),
            DrUzanti.Str(r, "ACIKLAMANORM"),
            DrUzanti.Str(r, "ESLESENADI"),
            DrUzanti.Str(r, "BIRIM"),
            DrUzanti.Ondalik(r, "CARPAN", 1m),
            Convert.ToDateTime(r["TARIH"]))).ToList();
    }

    public static void Sil(int id)
    {
        var k = Oturum.Kullanici;
        // The FirmaId condition means an id that belongs to another company deletes nothing.
        SpHelper.SorguCalistir("DELETE FROM CARI_URUN_ESLESTIRME WHERE ID=@ID AND FIRMAID=@F",
            ("@ID", id), ("@F", k.FirmaId));
    }
}
