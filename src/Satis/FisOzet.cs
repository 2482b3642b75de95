/*
 * Two immutable positional records carry sale data between layers, with value equality over all
 * their fields.
 */
using System;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// The last three strings default to empty, so callers may omit them.
    /// </summary>
    public sealed record FisOzet(int DepoFisId, DateTime Tarih, string Saat, decimal TTutar, decimal Nakit, decimal Karti, decimal Acik, bool Iptal, string Yetkili, int KalemAdedi, int CariId, string SubeAdi = "", string DepoAdi = "", string AcikAdi = "");

    public sealed record SatisOdemeRow(int IslemTipi, string OdemeTuru, decimal Tutar, decimal Kur, string Doviz, int CariId, string Aciklama);
}
