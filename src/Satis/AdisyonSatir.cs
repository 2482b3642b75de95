/*
 * Holds one line of a table bill, tied to its header through FisCounter. It carries quantities,
 * prices, paid-so-far amounts and status flags. Strings start empty and TaslakIlaveIds starts as
 * an empty list, so none is null after construction.
 */
using System.Collections.Generic;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>Adisyon fişi satırı.</summary>
    public sealed class AdisyonSatir
    {
        public int Counter;
        public int FisCounter;
        public int StokId;
        public string UrunAdi = "";
        public string Barkod = "";
        public decimal Adet;
        public decimal BirimFiyat;
        public decimal Tutar;
        public decimal EkFiyat;
        public string Not = "";
        public string Ilaveler = "";
        public bool Gonderildi;
        public int KisiNo;
        public decimal OdenenAdet;
        public decimal OdenenTutar;
        public bool Zayi;
        public bool Ikram;
        public bool Beklet;
        public List<int> TaslakIlaveIds = new List<int>();
    }
}
