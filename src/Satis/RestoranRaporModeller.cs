#nullable disable
namespace ElmeMex.Masaustu.Satis
{
    // ---- Dönemsel satış (Z-gibi) rapor modelleri ----
    public sealed record RestoranOdemeSatir(string Tur, decimal Tutar, int Adet);
    public sealed record RestoranSaatSatir(int Saat, decimal Tutar);
    public sealed record RestoranGrupSatir(string Ad, decimal Adet, decimal Tutar);
    public sealed record RestoranUrunSatir(string Ad, decimal Adet, decimal Tutar, decimal Maliyet)
    {
        /// <summary>
        /// Gross profit, for example 150 - 90 = 60.
        /// </summary>
        public decimal Kar => Tutar - Maliyet;   // brüt kâr
    }

    /// <summary>İade / İkram / Zayi dökümü (her biri ayrı bir rapor bölümü).</summary>
    public sealed record RestoranIadeIkramZayiSatir(string Tur, string Ad, decimal Adet, decimal Tutar, decimal Maliyet);
    public sealed record RestoranGarsonSatir(string Ad, decimal Satis, decimal Tahsilat, int AdisyonSayisi, decimal OrtHesap);
}
