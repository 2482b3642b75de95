/*
 * Holds a salary garnishment record for an employee, with total debt, monthly amount, percentage
 * and amount deducted so far. Kalan is derived from ToplamBorc and Kesilen, and DurumAdi looks up
 * the label for Durum in IkBordroServis.IcraDurumlari.
 */
using System;
using System.Linq;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// Personelin maaşına uygulanan icra kesintisi kaydı.
    /// </summary>
    public sealed class IkIcra
    {
        public int Id;
        public int PersonelId;

        /// <summary>Öncelik sırası.</summary>
        public int Sira = 1;

        public DateTime? TebligTarihi = DateTime.Today;
        public string DosyaNo = "";
        public string IcraDairesi = "";
        public string Alacakli = "";
        public string Iban = "";

        public int Durum;

        public decimal ToplamBorc;

        public decimal AylikTutar;

        /// <summary>Şu ana kadar kesilen toplam.</summary>
        public decimal Kesilen;

        public decimal Oran = 25m;
        public bool Nafaka;
        public string Aciklama = "";

        /// <summary>Borç tanımlıysa ToplamBorc − Kesilen, değilse null.</summary>
        public decimal? Kalan => ToplamBorc > 0 ? ToplamBorc - Kesilen : null;

        public string DurumAdi =>
            IkBordroServis.IcraDurumlari.FirstOrDefault(o => o.Item1 == Durum).Item2 ?? "";

        public string PersonelAdi = "";
        public string SicilNo = "";
    }
}
