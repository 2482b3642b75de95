/*
 * Holds one e-invoice firm record as plain mutable fields, with empty-string defaults, Tipi "ozel"
 * and today's date.
 */
using System;

namespace ElmeMex.Masaustu.Satis
{
    public sealed class EfaturaFirmaKaydi
    {
        public int Id;
        public int FirmaTipi;
        public string Vdno = "";
        public string Kodu = "";
        public string Unvani = "";
        public string Tipi = "ozel";
        public DateTime KayitTarihi = DateTime.Today;
    }
}
