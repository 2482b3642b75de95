/*
 * Declares immutable value records for stock rows, exemption codes, lookup entries and
 * price-history rows. They hold no logic beyond two ToString overrides that set how a record
 * prints as text.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// The last three parameters are optional, so a caller that omits them gets OtvOran 0, OivOran 0
/// and SFiyat1Kdv false.
/// </summary>
public sealed record FaturaStok(int StokId,
                                string? Adi,
                                string? Kodu,
                                string? Barkod,
                                string? Birim,
                                decimal SatisKdv,
                                decimal AlisKdv,
                                decimal SFiyat1,
                                decimal SonAlisF,
                                decimal Maliyet,
                                decimal OtvOran = 0m,
                                decimal OivOran = 0m,
                                bool SFiyat1Kdv = false);

public sealed record KdvMuafKodu(int Id, string Kodu, string Aciklama, string Oran, int Tip)
{
    /// <summary>
    /// Prints Kodu and Aciklama joined by an em dash, so Kodu "A1" and Aciklama "B" give "A1 — B";
    /// Id, Oran and Tip never appear.
    /// </summary>
    public override string ToString()
    {
        return $"{Kodu} — {Aciklama}";
    }
}

public sealed record LookupKod(int Id, string Aciklama)
{
    /// <summary>
    /// Prints only Aciklama, so two entries with different Id but equal Aciklama show the same
    /// text.
    /// </summary>
    public override string ToString()
    {
        return Aciklama;
    }
}

/// <summary>
/// Being a record, two rows with all seven values equal compare as equal.
/// </summary>
public sealed record FaturaFiyatGecmis(int FatId,
                                       string? FatNo,
                                       DateTime? Tarih,
                                       string? CariUnvan,
                                       decimal Fiyat,
                                       decimal Ind1,
                                       decimal Ind2);
