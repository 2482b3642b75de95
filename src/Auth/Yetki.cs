/*
 * Holds a user's boolean permission flags, each set once at creation through init and read-only
 * afterwards. Oku builds an instance from a DataRow, reading one column per flag through
 * DrUzanti.Bool. Bos gives all flags false and returns a new instance on every access.
 */
namespace ElmeMex.Masaustu.Auth;

/// <summary>Kullanıcı yetkileri.</summary>
public sealed class Yetki
{
    public bool FiyatDegistir { get; init; }
    public bool Fiyat123 { get; init; }
    public bool OzelFiyat { get; init; }
    public bool IndirimVer { get; init; }
    public bool TutarsalIndirim { get; init; }
    public bool SatisIptal { get; init; }
    public bool SatisDuzelt { get; init; }
    public bool SatirSil { get; init; }
    public bool KapaliSatis { get; init; }
    public bool KasaGorebilir { get; init; }
    public bool SerbestDepo { get; init; }
    public bool TamYetki { get; init; }
    public bool IslemMenu { get; init; }

    /// <summary>
    /// Each flag reads the column named as its property uppercased, so the query behind r must
    /// supply those column names.
    /// </summary>
    public static Yetki Oku(System.Data.DataRow r) => new()
    {
        FiyatDegistir = Data.DrUzanti.Bool(r, "FIYATDEGISTIR"),
        Fiyat123 = Data.DrUzanti.Bool(r, "FIYAT123"),
        OzelFiyat = Data.DrUzanti.Bool(r, "OZELFIYAT"),
        IndirimVer = Data.DrUzanti.Bool(r, "INDIRIMVER"),
        TutarsalIndirim = Data.DrUzanti.Bool(r, "TUTARSALINDIRIM"),
        SatisIptal = Data.DrUzanti.Bool(r, "SATISIPTAL"),
        SatisDuzelt = Data.DrUzanti.Bool(r, "SATISDUZELT"),
        SatirSil = Data.DrUzanti.Bool(r, "SATIRSIL"),
        KapaliSatis = Data.DrUzanti.Bool(r, "KAPALISATIS"),
        KasaGorebilir = Data.DrUzanti.Bool(r, "KASAGOREBILIR"),
        SerbestDepo = Data.DrUzanti.Bool(r, "SERBESTDEPO"),
        TamYetki = Data.DrUzanti.Bool(r, "TAMYETKI"),
        IslemMenu = Data.DrUzanti.Bool(r, "ISLEMMENU"),
    };

    public static Yetki Bos => new();
}
