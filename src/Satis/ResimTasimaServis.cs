using System.Drawing;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// ÜRÜN RESMİ TAŞIMASI — STOK.STOKRESIM kolonundaki eski resim baytlarını
/// STOKRESIM tablosuna aktarır.
/// </summary>
public static class ResimTasimaServis
{
    /// <summary>STOK.STOKRESIM kolonu hâlâ var mı?</summary>
    public static bool EskiKolonVar() =>
        SpHelper.Skaler(
            @"SELECT COL_LENGTH('STOK','STOKRESIM')") is not (DBNull or null);

    /// <summary>
    /// STOK.STOKRESIM'de HAM RESİM BAYTI OLAN ürün sayısı ve bunlardan
    /// STOKRESIM'de zaten kaydı olanların sayısı.
    /// </summary>
    public static Analiz Incele()
    {
        var k = Oturum.Kullanici!;

        // Counts only non-deleted stock rows whose old column has at least one byte.
        int baytli = Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM STOK S WITH (NOLOCK)
              WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)<>-2 AND DATALENGTH(S.STOKRESIM)>0",
            ("@F", k.FirmaId)) ?? 0);

        int yenideVar = Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM STOK S WITH (NOLOCK)
              WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)<>-2 AND DATALENGTH(S.STOKRESIM)>0
                AND EXISTS (SELECT 1 FROM STOKRESIM R WITH (NOLOCK)
                            WHERE R.FIRMAID=S.FIRMAID AND R.STOKID=S.STOKID AND ISNULL(R.SIL,0)<>-2)",
            ("@F", k.FirmaId)) ?? 0);

        return new Analiz(baytli, yenideVar);
    }

    /// <summary>Taşınacak ürünlerin stok id'leri.
    /// <paramref name="uzerineYaz"/>: STOKRESIM'de ZATEN kayıtlı olanlar da dahil.</summary>
    public static List<int> TasinacakIdler(bool uzerineYaz)
    {
        var k = Oturum.Kullanici!;
        // When uzerineYaz is true there is no filter, so products that already have an image are
        // included and Kaydet updates their row.
        string ekFiltre = uzerineYaz
            ? ""
            : @" AND NOT EXISTS (SELECT 1 FROM STOKRESIM R WITH (NOLOCK)
                          WHERE R.FIRMAID=S.FIRMAID AND R.STOKID=S.STOKID AND ISNULL(R.SIL,0)<>-2)";

        var dt = SpHelper.SorguTablo(
            "SELECT S.STOKID FROM STOK S WITH (NOLOCK) " +
            @"WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)<>-2 AND DATALENGTH(S.STOKRESIM)>0" +
            ekFiltre + " ORDER BY S.STOKID",
            ("@F", k.FirmaId));

        return dt.Rows.Cast<System.Data.DataRow>()
            .Select(r => Convert.ToInt32(r[0])).ToList();
    }

    /// <summary>
    /// TEK ÜRÜNÜ TAŞI — ham bayt → <see cref="ResimCoz"/> →
    /// <see cref="ResimServis.Kucult"/> → <see cref="ResimServis.Kaydet"/>.
    /// Resim çözülemezse dokunulmaz.
    /// </summary>
    public static bool Tasi(int stokid)
    {
        var k = Oturum.Kullanici!;
        // No SIL filter here. The ids come from TasinacakIdler, which already excludes deleted
        // rows.
        object? bay = SpHelper.Skaler(
            "SELECT STOKRESIM FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID=@S",
            ("@F", k.FirmaId), ("@S", stokid));
        if (bay is not byte[] ham || ham.Length == 0) return false;

        using var img = ResimCoz(ham);
        if (img is null) return false; // ÇÖZÜLEMEDİ → DOKUNMA
        // Uses the defaults of 200 edge and JPEG 72, not the menu size.
        var (kucuk, w, h) = ResimServis.Kucult(img);
        // Kaydet also drops the memory and disk copies for this stock.
        ResimServis.Kaydet(stokid, kucuk, w, h);
        return true;
    }

    /// <summary>
    /// Önce baştan çözmeyi dener; olmazsa ilk 512 bayt içinde JPEG/PNG/BMP/GIF
    /// imzası arar ve bulduğu konumdan çözmeyi dener.
    /// </summary>
    static Image? ResimCoz(byte[] ham)
    {
        var img = BaytanCoz(ham, 0);
        if (img is not null) return img;

        // Keeps i+3 inside the array. With a length of 100, son is 96 and the last index read is
        // 99. Arrays shorter than 5 bytes skip the loop.
        int son = Math.Min(512, ham.Length - 4);
        // Offset 0 was already tried above.
        for (int i = 1; i <= son; i++)
        {
            bool imza =
                (ham[i] == 0xFF && ham[i + 1] == 0xD8 && ham[i + 2] == 0xFF) ||
                (ham[i] == 0x89 && ham[i + 1] == 0x50 && ham[i + 2] == 0x4E && ham[i + 3] == 0x47) ||
                (ham[i] == 0x42 && ham[i + 1] == 0x4D) ||
                (ham[i] == 0x47 && ham[i + 1] == 0x49 && ham[i + 2] == 0x46);
            if (!imza) continue;

            // A matching signature is only a candidate. If decoding fails, the scan continues.
            img = BaytanCoz(ham, i);
            if (img is not null) return img;
        }
        return null;
    }

    internal static Image? BaytanCoz(byte[] b, int baslangic)
    {
        try
        {
            // Read-only view from the offset. The array is not copied.
            using var ms = new MemoryStream(b, baslangic, b.Length - baslangic, false);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch { return null; }
    }

    public sealed record Analiz(int EskiResimli, int YenideVar)
    {
        /// <summary>
        /// Example: 120 products with old bytes and 30 already in STOKRESIM leave 90 to move.
        /// </summary>
        public int Tasinacak => EskiResimli - YenideVar;
    }
}
