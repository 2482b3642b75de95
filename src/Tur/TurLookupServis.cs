/*
 * Loads the current firm's accounts, agencies and programs as small immutable records for
 * selection boxes. Each of the three methods runs one read-only query, filtered on the logged-in
 * user's FirmaId and on SIL being 0 or NULL. It then maps every row into a record whose ToString
 * supplies the display text. The methods share no state, so they can be called in any order, and
 * each call queries the database again.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>Tur modülünde seçim kutuları için gereken hafif anlık görüntüler.</summary>
public static class TurLookupServis
{
    /// <summary>Gelir hesap kutusu için Hesaplar (FirmaId).</summary>
    public static List<HesapOgesi> Hesaplar()
    {
        var liste = new List<HesapOgesi>();
        // Only the first 2000 accounts by ACIKLAMA are returned; the agency and program lookups
        // have no such limit. ISNULL turns missing codes and descriptions into empty strings
        // before mapping.
        foreach (DataRow r in SpHelper.SorguTablo(
                     @"SELECT TOP 2000 HESAPID, ISNULL(KODU,'') KODU, ISNULL(ACIKLAMA,'') ACIKLAMA
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
              ORDER BY ACIKLAMA", ("@F", Oturum.Kullanici.FirmaId)).Rows)
        {
            liste.Add(new HesapOgesi(r.Tam("HESAPID"), r.Str("KODU"), r.Str("ACIKLAMA")));
        }
        return liste;
    }

    /// <summary>Aktif acenteler (FirmaId).</summary>
    public static List<AcenteOgesi> Acenteler()
    {
        var liste = new List<AcenteOgesi>();
        // Agencies come back sorted by UNVANI, so the box lists them in the database's collation
        // order without sorting on the client.
        foreach (DataRow r in SpHelper.SorguTablo(
                     @"SELECT ACENTALARID, ISNULL(UNVANI,'') UNVANI
              FROM T_ACENTALAR WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
              ORDER BY UNVANI", ("@F", Oturum.Kullanici.FirmaId)).Rows)
        {
            liste.Add(new AcenteOgesi(r.Tam("ACENTALARID"), r.Str("UNVANI")));
        }
        return liste;
    }

    /// <summary>Aktif programlar (FirmaId).</summary>
    public static List<ProgramOgesi> Programlar()
    {
        var liste = new List<ProgramOgesi>();
        foreach (DataRow r in SpHelper.SorguTablo(
                     @"SELECT PROGRAMID, ISNULL(PROGRAMADI,'') PROGRAMADI
              FROM T_PROGRAMLAR WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
              ORDER BY PROGRAMADI", ("@F", Oturum.Kullanici.FirmaId)).Rows)
        {
            liste.Add(new ProgramOgesi(r.Tam("PROGRAMID"), r.Str("PROGRAMADI")));
        }
        return liste;
    }

    /// <summary>Hesap seçim kutusu ögesi.</summary>
    public sealed record HesapOgesi(int Id, string Kodu, string Aciklama)
    {
        /// <summary>
        /// With Kodu "100" and Aciklama "Kasa" the text is "100 — Kasa"; an empty Aciklama leaves
        /// just "100".
        /// </summary>
        public override string ToString() => Aciklama.Length > 0 ? Kodu + " — " + Aciklama : Kodu;
    }

    /// <summary>Acente seçim kutusu ögesi.</summary>
    public sealed record AcenteOgesi(int Id, string Unvani)
    {
        public override string ToString() => Unvani;
    }

    /// <summary>Program seçim kutusu ögesi.</summary>
    public sealed record ProgramOgesi(int Id, string Adi)
    {
        public override string ToString() => Adi;
    }
}
