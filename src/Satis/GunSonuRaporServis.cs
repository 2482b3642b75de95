/*
 * Declares the immutable records of one business day's end-of-day report: a summary of receipt
 * count, turnover, and cash, card and open amounts, plus lists of open accounts, groups, OkcKisim
 * sections and products, each with a quantity or count and an amount.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Bir iş gününün özeti + açık hesaplar.</summary>
public sealed record GunSonuOzet(int FisAdedi, decimal Ciro, decimal Nakit, decimal Kart, decimal Acik);
public sealed record GunSonuAcikCari(int CariId, string CariAdi, int FisAdedi, decimal Tutar);
public sealed record GunSonuGrup(string GrupAdi, decimal Miktar, decimal Tutar);
public sealed record GunSonuOkcKisim(int Kisim, decimal Miktar, decimal Tutar);
public sealed record GunSonuUrun(string Adi, decimal Miktar, decimal Tutar);

public sealed record GunSonuRaporu(
    DateTime Tarih,
    GunSonuOzet Ozet,
    List<GunSonuAcikCari> AcikHesaplar,
    List<GunSonuGrup> Gruplar,
    List<GunSonuOkcKisim> OkcKisimlar,
    List<GunSonuUrun> Urunler);
