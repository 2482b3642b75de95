/*
 * Reads a company's license fields from the FIRMALAR table, turns them into a LisansSonuc, and can
 * copy that result back into a local FIRMALAR row. Oku queries one row and hands the raw values to
 * Degerlendir. Degerlendir does the day arithmetic without touching the database, so it can also
 * be called directly with any values. Any failure while reading yields LisansSonuc.Bos. Anahtar
 * normalizes the company code the same way for both the read and the write.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Auth;

/// <summary>Lisans okuması + durum hesabı.</summary>
public sealed record LisansSonuc(LisansDurum Durum, int GunKalan, DateTime? Bitis, bool Aktif, string UyariMesaji,
                                 bool DemoMu = false, DateTime? DemoBitis = null)
{
    /// <summary>
    /// Bos marks an unreadable license, but Aktif is true and Durum is Okunamadi, so GirisEngelli
    /// stays false and a read failure does not block login by itself.
    /// </summary>
    public static readonly LisansSonuc Bos = new(LisansDurum.Okunamadi, 0, null, true, string.Empty);
    /// <summary>
    /// Only Pasif and Bitmis block login; Uyari and Okunamadi still let the user in.
    /// </summary>
    public bool GirisEngelli => Durum is LisansDurum.Pasif or LisansDurum.Bitmis;
}

public static class LisansServis
{
    /// <summary>
    /// The warning threshold is inclusive: 15 days left gives Uyari and 16 gives Gecerli.
    /// </summary>
    private const int UyariGun = 15;

    /// <summary>FIRMALAR satırından okur; okunamazsa <see cref="LisansSonuc.Bos"/> döner.</summary>
    public static LisansSonuc Oku(string dize, string firmaKodu)
    {
        try
        {
            // The company code is uppercased on both sides, by UPPER in SQL and by Anahtar in C#,
            // so the match ignores case and any spaces around the argument.
            var tablo = Data.SpHelper.SorguTablo(dize, @"SELECT TOP 1 UYELIKBITIS, ISNULL(UYARIMESAJI,'') AS UYARIMESAJI, ISNULL(AKTIF,0) AS AKTIF,
                         ISNULL(DEMOMODU,0) AS DEMOMODU, DEMOBITISTARIH
                  FROM FIRMALAR WITH (NOLOCK) WHERE UPPER(FIRMAKODU)=@FK", ("@FK", Anahtar(firmaKodu)));
            if (tablo.Rows.Count == 0) return LisansSonuc.Bos;
            var dr = tablo.Rows[0];
            bool aktif = Data.DrUzanti.Bool(dr, "AKTIF");
            string mesaj = Data.DrUzanti.Str(dr, "UYARIMESAJI", "").Trim();
            bool demoMu = Data.DrUzanti.Bool(dr, "DEMOMODU");
            // The column check and the DBNull test leave the date null instead of throwing when
            // the column is missing or empty.
            DateTime? demoBitis = dr.Table.Columns.Contains("DEMOBITISTARIH") && dr["DEMOBITISTARIH"] != DBNull.Value
                ? Convert.ToDateTime(dr["DEMOBITISTARIH"]) : null;
            DateTime? bitis = dr.Table.Columns.Contains("UYELIKBITIS") && dr["UYELIKBITIS"] != DBNull.Value
                ? Convert.ToDateTime(dr["UYELIKBITIS"]) : null;
            return Degerlendir(aktif, mesaj, demoMu, demoBitis, bitis);
        }
        catch { return LisansSonuc.Bos; }
    }

    /// <summary>Saf hesap — DEMOMODU=1 ise DemoBitis, değilse UyelikBitis üzerinden.</summary>
    public static LisansSonuc Degerlendir(bool aktif, string uyariMesaji, bool demoModu, DateTime? demoBitis, DateTime? bitis)
    {
        // An inactive company is Pasif whatever its dates, with zero days left.
        if (!aktif) return new LisansSonuc(LisansDurum.Pasif, 0, bitis, false, uyariMesaji, demoModu, demoBitis);
        if (demoModu)
        {
            // Demo mode without an end date never expires: it reports Gecerli with int.MaxValue
            // days.
            if (demoBitis is null) return new LisansSonuc(LisansDurum.Gecerli, int.MaxValue, bitis, true, uyariMesaji, true, null);
            // Both sides are at midnight, so g counts whole calendar days: a demo ending tomorrow
            // gives 1, today gives 0 (still Uyari), and yesterday gives -1 (Bitmis).
            int g = (int)Math.Floor((demoBitis.Value.Date - DateTime.Today).TotalDays);
            var dDurum = g < 0 ? LisansDurum.Bitmis : g <= UyariGun ? LisansDurum.Uyari : LisansDurum.Gecerli;
            return new LisansSonuc(dDurum, g, bitis, true, uyariMesaji, true, demoBitis);
        }
        // A regular license without an end date is unlimited and is reported with int.MaxValue
        // days.
        if (bitis is null) return new LisansSonuc(LisansDurum.Gecerli, int.MaxValue, null, true, uyariMesaji, false, null);
        int gun = (int)Math.Floor((bitis.Value.Date - DateTime.Today).TotalDays);
        if (gun < 0) return new LisansSonuc(LisansDurum.Bitmis, gun, bitis, true, uyariMesaji, false, null);
        if (gun <= UyariGun) return new LisansSonuc(LisansDurum.Uyari, gun, bitis, true, uyariMesaji, false, null);
        return new LisansSonuc(LisansDurum.Gecerli, gun, bitis, true, uyariMesaji, false, null);
    }

    /// <summary>Lisans bilgisini yerel FIRMALAR satırına yazar.</summary>
    public static void YereleYaz(string yerelDize, string firmaKodu, LisansSonuc l)
    {
        try
        {
            // Writes every license field of l back to the row found with the same Anahtar
            // normalization as Oku; any failure is swallowed.
            Data.SpHelper.SorguCalistir(yerelDize, @"UPDATE FIRMALAR SET UYELIKBITIS=@B, UYARIMESAJI=@M, AKTIF=@A,
                         DEMOMODU=@D, DEMOBITISTARIH=@DB
                  WHERE UPPER(FIRMAKODU)=@FK",
                ("@B", l.Bitis), ("@M", l.UyariMesaji ?? ""), ("@A", l.Aktif ? 1 : 0),
                ("@D", l.DemoMu ? 1 : 0), ("@DB", l.DemoBitis), ("@FK", Anahtar(firmaKodu)));
        }
        catch { /* yerel yoksa sessiz */ }
    }

    private static string Anahtar(string firmaKodu) => (firmaKodu ?? "").Trim().ToUpperInvariant();
}
