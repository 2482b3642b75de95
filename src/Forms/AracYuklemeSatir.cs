/*
 * A mutable holder with public fields for one row keyed by StokId; its string fields start empty,
 * not null.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class AracYuklemeSatir
    {
        public int StokId;
        public string Kodu = "";
        public string Adi = "";
        public string Barkod = "";
        public string Birim = "";
        public decimal Miktar;
        public int BelgeAdet;
    }
}
