/*
 * Holds the header of a table bill: the table, guest count, waiter, cashier, opening and closing
 * times, and totals split into Nakit, Kart and Acik. String fields start empty, so none is null
 * after construction.
 */
using System;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>Adisyon fişi başlığı.</summary>
    public sealed class AdisyonBaslik
    {
        public int FisCounter;
        public int DepId;
        public string MasaNo = "";
        public int Kisi;
        public DateTime AcilisSaati;
        public DateTime Tarih;
        public DateTime? KapanisSaati;
        public int GarsonId;
        public string GarsonKodu = "";
        public string Notu = "";
        public int KasiyerId;
        public string Kasiyer = "";
        public decimal Toplam;
        public decimal Nakit;
        public decimal Kart;
        public decimal Acik;
        public string DepAdi = "";
        public string MusteriAdi = "";
        public string AdisyonNo = "";
        public string OkcFisNo = "";
    }
}
