namespace ElmeMex.Masaustu.Satis
{
    // Envanter satırı — stok başına miktar / değer / birim maliyet.
    public sealed class EnvanterSatir
    {
        public int StokId;
        public string Kodu = "", Barkod = "", Adi = "", Grup = "", Birim = "";
        public decimal Miktar;   // toplam stok miktarı
        public decimal Deger;    // stok değeri
        /// <summary>
        /// Zero or negative stock gives 0 instead of dividing. Deger 150 over Miktar 12 gives 12.5.
        /// </summary>
        public decimal BirimMaliyet => Miktar > 0 ? Deger / Miktar : 0m;
        public decimal SonAlis;  // son giriş birim maliyeti
    }

    // Dönem giriş-çıkış raporu — dönem başı, giriş, çıkış ve son miktar/değer.
    public sealed class DonemMaliyetSatir
    {
        public int StokId;
        public string Kodu = "", Adi = "", Grup = "", Birim = "";
        public decimal BasMiktar, BasDeger;     // dönem başı
        public decimal GirisMiktar, GirisDeger;
        public decimal CikisMiktar, CikisDeger;
        public decimal SonMiktar, SonDeger;     // son stok ve değeri
        /// <summary>
        /// Same guard as BirimMaliyet: SonMiktar at or below zero yields 0.
        /// </summary>
        public decimal SonBirim => SonMiktar > 0 ? SonDeger / SonMiktar : 0m;
    }

    // Kâr raporu satırı — stok başına satış, maliyet ve kâr.
    public sealed class KarlilikSatir
    {
        public int StokId;
        public string Kaynak = "";
        public string Kodu = "", Adi = "", Grup = "", Birim = "";
        public decimal Miktar;  // toplam satış miktarı
        public decimal Satis;   // toplam satış tutarı
        public decimal Maliyet; // toplam maliyet
        public decimal Kar => Satis - Maliyet;
        /// <summary>
        /// The percentage is taken on sales, not cost: Satis 200 and Maliyet 150 give Kar 50, 25%.
        /// It is null when Satis is 0.
        /// </summary>
        public decimal? KarYuzde => Satis != 0 ? Kar / Satis * 100 : (decimal?)null;
    }
}
