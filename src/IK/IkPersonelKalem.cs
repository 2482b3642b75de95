using System;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// Personelin bordrosuna eklenen bir ek ödeme ya da kesinti kalemi.
    /// </summary>
    public sealed class IkPersonelKalem
    {
        public int Id;
        public int PersonelId;
        public int   EkOdemeId;
        public int  KalemTur;     // 1 kesinti · diğer ek ödeme
        public int  Yil;
        public int  Ay;
        public decimal Tutar;
        public DateTime? Baslangic;
        public DateTime? Bitis;

        // Hesaplama
        // 0 sabit tutar  1 brüt ücretin yüzdesi  2 çalışılan güne göre
        public int  Hesaplama;
        public int  HesapSekli;   // 0 brüt · 1 net

        public string Aciklama = "";
        /// <summary>
        /// Any KalemTur other than 1 counts as an extra payment, including zero.
        /// </summary>
        public string TurAdi => KalemTur == 1 ? "Kesinti" : "Ek Ödeme";

        /// <summary>Tutarın birimini gösteren metin.</summary>
        public string DegerAdi => Hesaplama switch
        {
            1 => "% (brüt ücretin)",
            2 => "TL / çalışılan gün",
            _ => HesapSekli == 1 ? "TL (net)" : "TL (brüt)",
        };

        public string PersonelAdi = "";
        public string SicilNo = "";
        public string KalemKodu = "";
        public string KalemAdi = "";
    }
}
