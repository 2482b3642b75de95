/*
 * Declares two immutable records holding decimal totals, one with a count and one keyed by salon
 * name.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed record RestoranGunSonuOzet(int AdisyonAdedi, decimal Ciro, decimal Nakit, decimal Kart, decimal Acik, decimal AcikMasa);
public sealed record RestoranGunSonuSalon(string SalonAdi, decimal Tutar);
