/*
 * Declares an immutable positional record carrying one row of identifiers, account codes and
 * names, currency amounts, dates, quantity and unit price.
 */
using System;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// As a record, two instances are equal when every listed value matches.
    /// </summary>
    public sealed record FisKayit(int FisId, int IslemId, int FisTurId, string FisNo, DateTime Tarih,
        int FisHesapId, string FisHesapKodu, string FisHesapAdi,
        int HesapId, string HesapKodu, string HesapAdi,
        int SatirSayisi, string BelgeNo, string Aciklama, string Doviz,
        decimal Kur, decimal TutarTl, decimal DovizTutar, int SubeId,
        DateTime Vade, int FisDurumId, int MasMerId, int ProjeId, int IslemGrubu1Id,
        decimal Miktar, string Birim, decimal BirimFiyat);
}
