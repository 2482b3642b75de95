using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElmeMex.Masaustu.Rapor
{
    /// <summary>
    /// Bir raporun veri kaynagi: sonuc tablosu, baslik satiri ve alan listesi.
    /// </summary>
    public sealed class RaporVeriKaynak
    {
        public string Anahtar { get; init; } = "";

        /// <summary>Kullaniciya gosterilen sekme basligi.</summary>
        public string Baslik { get; init; } = "";

        /// <summary>
        /// OrnekSatir is read from this table on every access, so replacing or clearing it changes
        /// that row too.
        /// </summary>
        public DataTable? Tablo { get; set; }
        /// <summary>
        /// Returns null when no field matches despite the non-nullable return type, because the !
        /// only silences the warning. On duplicate names, the first in list order wins.
        /// </summary>
        public RaporAlan Alan(string ad)
            => Alanlar.FirstOrDefault(a => string.Equals(a.Ad, ad,
                System.StringComparison.OrdinalIgnoreCase))!;

        /// <summary>Alan koleksiyonu; ada gore buyuk/kucuk harf duyarsiz aranir.</summary>
        public List<RaporAlan> Alanlar { get; init; } = new();

        /// <summary>
        /// Optional; stays null when the source has no header row.
        /// </summary>
        public DataRow? BaslikSatir { get; set; }

        /// <summary>Tablonun ilk satiri; tablo yoksa veya bossa NULL.</summary>
        public DataRow? OrnekSatir
            => Tablo is { Rows.Count: > 0 } t ? t.Rows[0] : null;
    }
}
