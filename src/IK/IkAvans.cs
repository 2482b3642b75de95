/*
 * Holds an advance paid to an employee and works out the share deducted in a given payroll month.
 * Taksiti splits Tutar evenly over Taksit months, starting at MahsupYil/MahsupAy, and the last
 * month carries any rounding remainder.
 */
using System;
using System.Linq;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// Personele verilen avans; bordroda taksitlerle mahsup edilir.
    /// </summary>
    public sealed class IkAvans
    {
        public int Id;
        public int PersonelId;
        public DateTime Tarih = DateTime.Today;
        public decimal Tutar;
        public decimal Mahsup;

        /// <summary>Henüz mahsup edilmemiş tutar.</summary>
        public decimal Kalan => Tutar - Mahsup;

        public int OdemeSekli = 1;

        public int Taksit = 1;

        // Mahsubun başlayacağı yıl/ay
        public int MahsupYil = DateTime.Today.Year;
        public int MahsupAy = DateTime.Today.Month;
        public string Aciklama = "";

        public string PersonelAdi = "";
        public string SicilNo = "";

        public string OdemeSekliAdi => IkBordroServis.OdemeSekilleri
            .FirstOrDefault(o => o.Item1 == OdemeSekli).Item2 ?? "";

        /// <summary>Verilen ayda kesilecek taksit tutarı; son taksit yuvarlama farkını taşır.</summary>
        public decimal Taksiti(int yil, int ay)
        {
            // Year and month become a single month count so ranges compare as integers, e.g.
            // 2024/3 gives 2024*12+3-1 = 24290.
            int baslangic = MahsupYil * 12 + MahsupAy - 1;
            int simdiki = yil * 12 + ay - 1;
            // A Taksit of zero or below counts as one instalment.
            int sureates = Math.Max(1, Taksit);
            if (simdiki < baslangic || simdiki >= baslangic + sureates) return 0m;
            decimal pay = Math.Round(Tutar / sureates, 2, MidpointRounding.AwayFromZero);
            // Example: Tutar 100 over 3 months gives 33.33, 33.33, then 100 − 33.33*2 = 33.34.
            return simdiki == baslangic + sureates - 1 ? Tutar - pay * (sureates - 1) : pay;
        }
    }
}
