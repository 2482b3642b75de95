/*
 * Records and a holder class that carry restaurant report data: a daily total row, a summary of
 * counts and money totals, a dashboard object grouping the report's row lists, and a per-product
 * sales row that derives quantity, cost and profit from its own fields.
 */
using System;
using System.Collections.Generic;

namespace ElmeMex.Masaustu.Satis;

public sealed record RestoranGunSatir(DateTime Gun, decimal Tutar);

public sealed record RestoranOzet(
    int AdisyonSayisi,
    decimal ToplamCiro,
    decimal OrtSepet,
    decimal Nakit,
    decimal Kart,
    decimal Acik,
    decimal IadeTutar,
    decimal IkramMaliyet,
    decimal ZayiMaliyet,
    decimal OdenmezPersonelTutar,
    decimal AcikMasa = 0m,
    int AcikMasaAdet = 0);

public sealed class RestoranDashboardVerisi
{
    /// <summary>
    /// The ten required summary values start at zero, and AcikMasa and AcikMasaAdet keep their zero
    /// defaults.
    /// </summary>
    public RestoranOzet Ozet { get; init; } = new RestoranOzet(0, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);
    public List<RestoranOdemeSatir> Odeme { get; init; } = new List<RestoranOdemeSatir>();
    public List<RestoranSaatSatir> Saatlik { get; init; } = new List<RestoranSaatSatir>();
    public List<RestoranGrupSatir> Grup { get; init; } = new List<RestoranGrupSatir>();
    public List<RestoranUrunSatir> Urun { get; init; } = new List<RestoranUrunSatir>();
    public List<RestoranGarsonSatir> Garson { get; init; } = new List<RestoranGarsonSatir>();
    public List<RestoranIadeIkramZayiSatir> IadeIkramZayi { get; init; } = new List<RestoranIadeIkramZayiSatir>();
    public List<RestoranGunSatir> Gunluk { get; init; } = new List<RestoranGunSatir>();
}

// Urun Bazli Satis Raporu icin genisletilmis satir — urun bazli maliyet/kar
// hesabi icin MaliyetBirim de tasir.
public sealed record RestoranUrunSatisSatir(
    string Grup,
    string UrunAdi,
    decimal SatisAdet,
    decimal SatisTutar,
    decimal AcikAdet,
    decimal AcikTutar,
    decimal IkramAdet,
    decimal IkramTutar,
    decimal ZayiAdet,
    decimal ZayiTutar,
    decimal MaliyetBirim)
{
    public decimal ToplamAdet => SatisAdet + AcikAdet + IkramAdet + ZayiAdet;
    /// <summary>
    /// Unit cost applies to every counted unit, e.g. unit cost 4 with 3 sold and 1 zayi gives 16.
    /// </summary>
    public decimal Maliyet => MaliyetBirim * ToplamAdet;
    /// <summary>
    /// Only sales and acik amounts count as income, so ikram and zayi units add cost without
    /// revenue; continuing, SatisTutar 30 and AcikTutar 0 gives 14.
    /// </summary>
    public decimal Kar => SatisTutar + AcikTutar - Maliyet;
}
