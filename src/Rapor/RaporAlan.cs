/*
 * Describes one field of a report data source with init-only values that cannot change once the
 * object is built.
 */
namespace ElmeMex.Masaustu.Rapor
{
    /// <summary>Rapor veri kaynagindaki bir alanin tanimi.</summary>
    public sealed class RaporAlan
    {
        public string Ad { get; init; } = "";
        public string Baslik { get; init; } = "";
        public bool Sayisal { get; init; }
        /// <summary>
        /// Defaults to 10 when an object initializer leaves it unset; Fmt alone may stay null.
        /// </summary>
        public int Agirlik { get; init; } = 10;
        public string? Fmt { get; init; }
    }
}
