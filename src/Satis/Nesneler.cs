#pragma warning disable CS8625
using System;
using System.Collections.Generic;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>Restoran Garson Raporu — Garson bazlı satış özeti.</summary>
    public sealed record RestoranGunSonuGarson(string GarsonAdi, decimal Tutar);

    /// <summary>Restoran Urun Raporu — Ürün bazlı satış özeti.</summary>
    public sealed record RestoranGunSonuUrun(string Adi, decimal Miktar, decimal Tutar);

    /// <summary>Restoran Grup Raporu — Ürün grubu bazlı satış özeti.</summary>
    public sealed record RestoranGunSonuGrup(string GrupAdi, decimal Miktar, decimal Tutar);

    /// <summary>
    /// End-of-day report record; its lists stay mutable and record equality compares them by
    /// reference, so equal contents in separate lists still make reports unequal.
    /// </summary>
    public sealed record RestoranGunSonuRaporu(
        DateTime Tarih, RestoranGunSonuOzet Ozet,
        List<RestoranGunSonuSalon> Salonlar, List<RestoranGunSonuGarson> Garsonlar,
        List<RestoranGunSonuGrup> Gruplar, List<RestoranGunSonuUrun> Urunler,
        List<AdisyonBaslik> AcikAdisyonlar);
}
