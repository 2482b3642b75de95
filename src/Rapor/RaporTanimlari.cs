/*
 * Enums for report templates, barcodes, bands and element kinds, each with explicit values
 * starting at zero.
 */
namespace ElmeMex.Masaustu.Rapor
{
    public enum SablonTuru { Etiket = 0, Liste = 1 }
    public enum BarkodTuru { Otomatik = 0, Ean13 = 1, Ean8 = 2, Code128 = 3 }
    public enum RaporBant { Ust = 0, Detay = 1, Alt = 2 }
    public enum ElemanTuru { Metin = 0, Alan = 1, Barkod = 2, Cizgi = 3, Kutu = 4, Resim = 5 }
}
