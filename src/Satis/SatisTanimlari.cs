#nullable enable

using System;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Renk tanimi: (Id, Kod, Ad).
    /// ToString "Kod — Ad" / yalnizca "Ad" doner — ComboBox'ta dogal gorunur.
    /// </summary>
    public sealed record RenkTanim(int Id, string Kod, string Ad)
    {
        /// <summary>
        /// Empty Ad shows Kod alone; empty Kod, or Kod equal to Ad ignoring case, shows Ad alone.
        /// So "s"/"S" lists as "S", and "KRM"/"Kirmizi" as "KRM — Kirmizi".
        /// </summary>
        public override string ToString() =>
        Ad.Length == 0
            ? Kod
            : (Kod.Length != 0 && !Kod.Equals(Ad, StringComparison.OrdinalIgnoreCase)
                ? $"{Kod} — {Ad}"
                : Ad);
    }

    /// <summary>
    /// Beden tanimi: (Id, Kod, Ad).
    /// </summary>
    public sealed record BedenTanim(int Id, string Kod, string Ad)
    {
        /// <summary>
        /// Same display rule as RenkTanim; keep both in step so colour and size lists read alike.
        /// </summary>
        public override string ToString() =>
        Ad.Length == 0
            ? Kod
            : (Kod.Length != 0 && !Kod.Equals(Ad, StringComparison.OrdinalIgnoreCase)
                ? $"{Kod} — {Ad}"
                : Ad);
    }

    /// <summary>
    /// Barkod satiri: stok, birim, renk, beden ve barkod bilgisini bir arada tutar.
    /// </summary>
    public sealed class BarkodSatir
    {
        public int BarkodId;
        public int StokId;
        public int? BirimId;
        public int? RenkId;
        public int? BedenId;
        public string Barkod = "";
        public string Aciklama = "";
        public string Birim = "";
        public decimal Katsayi = 1;
        public decimal? Fiyat;
        public decimal? BMiktar;
        public string RenkAd = "";
        public string BedenAd = "";
    }
}
