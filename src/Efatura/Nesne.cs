/*
 * Plain data types for e-invoice results and status, plus an exception that carries only a
 * message.
 */
using System;

namespace ElmeMex.Masaustu.Efatura;

public sealed class IzibizHata : Exception { public IzibizHata(string mesaj) : base(mesaj) { } }

public readonly record struct GibKullanici(bool Kayitli, string PkAdresi);

/// <summary>
/// Only Bulundu is required and every other field defaults to null, so a not-found result can be
/// built from false alone.
/// </summary>
public sealed record GibMukellefDetay(bool Bulundu, string? Vdno = null, string? Kodu = null,
    string? Unvani = null, string? Tipi = null, DateTime? KayitTarihi = null);

public readonly record struct EfaturaGonderSonuc(string IntTxnId, string ReturnCode);

public sealed class EfaturaDurum
{
    public int GibStatusCode; public string Status = "";
}

public sealed class GelenFaturaOzet
{
    /// <summary>
    /// Strings start empty rather than null, except Doviz, which defaults to TRY.
    /// </summary>
    public string Uuid = "", EFatNo = "", SaticiAdi = "", SaticiVkn = "", Doviz = "TRY";
    public DateTime? Tarih; public decimal Toplam; public bool IceriAlindi;
}
