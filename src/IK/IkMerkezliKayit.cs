/*
 * Declares plain field-holder records for HR and payroll settings, with no loading or saving logic
 * of their own. Several records derive from IkMerkezliKayit, which turns MerkezId and FirmaDegisti
 * into a source label. The few computed members only derive display text, lookups with defaults,
 * or a month's value from fields already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElmeMex.Masaustu.IK
{
    public abstract class IkMerkezliKayit {
        public int Id;
        public int MerkezId;
        public bool FirmaDegisti;

        /// <summary>
        /// A MerkezId of zero or below means "Firma" whatever FirmaDegisti holds; for example,
        /// MerkezId 5 with FirmaDegisti true gives "Merkez (değiştirildi)".
        /// </summary>
        public string Kaynak => MerkezId <= 0 ? "Firma"
            : !FirmaDegisti ? "Merkez" : "Merkez (değiştirildi)";
    }

    public sealed class IkUnvan {
        public int Id;
        public string Kodu = "";
        public string Adi = "";
        public string Aciklama = "";
        public int Sira;
        public int PersonelSayisi;

        public override string ToString() => Adi;
    }

    public sealed class IkBordroParametre : IkMerkezliKayit {
        /// <summary>
        /// The default is fixed when the object is built, as January 1 of that moment's year.
        /// </summary>
        public DateTime Gecerlilik = new DateTime(DateTime.Today.Year, 1, 1);
        public string Aciklama = "";
        /// <summary>
        /// A missing column reads as 0 instead of throwing, so absent and zero values look the same
        /// to callers.
        /// </summary>
        public decimal this[string kolon] => D.TryGetValue(kolon, out var d) ? d : 0m;
        /// <summary>
        /// The keys ignore case, so "Brut" and "BRUT" name the same entry.
        /// </summary>
        public Dictionary<string, decimal> D = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class IkParamMesai {
        public int MesaiId;
        public string Kodu = "";
        public string Adi = "";
        public int Tur;
        public int Birim;
        public decimal TanimKatsayi;
        public decimal Varsayilan;
        public decimal? Katsayi;
        public decimal?[] Ay = new decimal?[12];
        /// <summary>
        /// The month is 1-based (1 to 12) and anything else throws; an unset month falls back to
        /// Varsayilan, so with Ay[2] null and Varsayilan 3, AyDegeri(3) returns 3.
        /// </summary>
        public decimal AyDegeri(int ay) => Ay[ay - 1] ?? Varsayilan;
        /// <summary>
        /// TanimKatsayi is not checked here, so a record with only that field set still counts as
        /// having no value.
        /// </summary>
        public bool DegerVar => Katsayi.HasValue || Varsayilan != 0 || Ay.Any(a => a.HasValue);
    }

    public sealed class IkParamEk {
        public int EkOdemeId;
        public string Kodu = "";
        public string Adi = "";
        public int Tur;
        public decimal Tutar;
        public decimal NetTutar;
    }

    public sealed class IkSgkKanun : IkMerkezliKayit {
        public string Kodu = "";
        public string Adi = "";
        public string Aciklama = "";
        public int IndirimTuru;
        public decimal Oran;
        public bool GvTesvik;
        public bool DvTesvik;
        public DateTime? Baslangic;
        public DateTime? Bitis;

        public override string ToString() => Kodu + " - " + Adi;
    }

    public sealed class IkMesaiTanim : IkMerkezliKayit {
        public string Kodu = "";
        public string Adi = "";
        public int Tur;
        public int Sira;
        public decimal Katsayi = 1.5m;
        public int Birim;                // 0=Saat, 1=Gun
        public bool SgkTabi = true;
        public bool GvTabi = true;
        public bool DvTabi = true;
        public bool Ucretli = true;
        public string MuhHesapKodu = "";
        public string Aciklama = "";

        /// <summary>
        /// Only 1 gives "Gün"; any other number, not just 0, shows "Saat".
        /// </summary>
        public string BirimAdi => Birim == 1 ? "Gün" : "Saat";
    }

    public sealed class IkEkOdemeTanim : IkMerkezliKayit {
        public string Kodu = "";
        public string Adi = "";
        public int Tur;
        public int HesapSekli;
        public decimal VarsayilanTutar;
        public int Hesaplama;
        public int IstisnaTuru;
        public bool SgkTabi = true;
        public bool GvTabi = true;
        public bool DvTabi = true;
        public string MuhHesapKodu = "";
        public int Sira;
        public string Aciklama = "";
    }

    public sealed class IkResmiTatil : IkMerkezliKayit {
        public DateTime Tarih = DateTime.Today;
        public string Adi = "";
        public bool YarimGun;
    }

    public sealed class IkMeslekKodu {
        public string Kodu = "";
        public string Adi = "";
        public override string ToString() => Kodu + " - " + Adi;
    }
}
