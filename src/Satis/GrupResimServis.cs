/*
 * Reads, writes and clears the RESIM image column of a single SGRUP row, with every query filtered
 * by the logged-in user's FirmaId so that only rows of the current firm are touched. Kaydet and
 * Sil also stamp EDIT_DATE and the user's NovaUserId.
 */
using System.Drawing;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>SGRUP tablosundaki RESIM (VARBINARY) alanı için yükle/kaydet/sil.</summary>
public static class GrupResimServis
{
    /// <summary>Grubun resmini (PNG byte) Image olarak döner; resim yoksa null.</summary>
    public static Image? Getir(int grupId)
    {
        // Ids of zero or below return null without querying.
        if (grupId <= 0) return null;
        // Any failure, whether from the query or from undecodable image bytes, is swallowed and
        // reported as null, just like a missing picture.
        try
        {
            var deger = SpHelper.Skaler(
                "SELECT RESIM FROM SGRUP WITH (NOLOCK) WHERE FIRMAID=@F AND SGRUPID=@ID",
                ("@F", Oturum.Kullanici.FirmaId), ("@ID", grupId));
            // Both a NULL column and an empty byte array mean there is no picture.
            if (deger is not byte[] bayt || bayt.Length == 0) return null;
            using var ms = new MemoryStream(bayt);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);  // MemoryStream ömründen ayır
        }
        catch { return null; }
    }

    /// <summary>Raw PNG byte'larını SGRUP.RESIM'e yazar.</summary>
    public static void Kaydet(int grupId, byte[] bayt)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            "UPDATE SGRUP SET RESIM=@R, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FIRMAID=@F AND SGRUPID=@ID",
            ("@R", bayt), ("@U", k.NovaUserId), ("@F", k.FirmaId), ("@ID", grupId));
    }

    /// <summary>Grubun resmini NULL yapar.</summary>
    public static void Sil(int grupId)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            "UPDATE SGRUP SET RESIM=NULL, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FIRMAID=@F AND SGRUPID=@ID",
            ("@U", k.NovaUserId), ("@F", k.FirmaId), ("@ID", grupId));
    }
}
