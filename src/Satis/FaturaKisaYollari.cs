/*
 * Holds an invoice in memory as plain mutable objects: a header, tax and waybill rows, and line
 * items, with small records for type lists and the customer. Only the line item does arithmetic;
 * its properties chain from gross amount through discounts and taxes to the total, recomputed on
 * every read. The header's e-document flags likewise derive from its number and status fields.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed class FaturaBaslik
{
    public int FatId;
    public string FatNo = "";
    public DateTime Tarih = DateTime.Today;
    public int Tur;
    public DateTime Vade = DateTime.Today;
    public int FisTurId;
    public string FisTurAdi = "";
    public int HesapId;
    public string Unvani = "";
    public string Adres1 = "";
    public string Adres2 = "";
    public string Vd = "";
    public string VdNo = "";
    public string Aciklama = "";
    /// <summary>
    /// A new header starts in TL at rate 1, so amounts need no conversion until the currency is
    /// changed.
    /// </summary>
    public string Doviz = "TL";
    public decimal Kur = 1;
    /// <summary>
    /// A missing EfaturaDurum counts as 0, so this is true only when a number exists and the status
    /// is exactly 2.
    /// </summary>
    public bool EFatNoVerildiGonderilmedi
        => EFatNo.Length > 0 && EfaturaDurum.GetValueOrDefault() == 2;
    /// <summary>
    /// Any number that is not in the status-2 state counts as sent.
    /// </summary>
    public bool EBelgeGonderildi
        => EFatNo.Length > 0 && !EFatNoVerildiGonderilmedi;
    /// <summary>
    /// With no EFatNo, neither flag above can be true, so waiting then depends only on EDevletDurum
    /// being positive.
    /// </summary>
    public bool EBelgeBekliyor
        => !EBelgeGonderildi && (EDevletDurum > 0 || EFatNoVerildiGonderilmedi);
    public string EFatNo = "";
    public string EFaturaAciklama = "";
    public string WebAdresi = "";
    public string Iban = "";
    public string EdevletIletimYontemi = "";
    public string EfaturaPkutusu = "";
    public string RedAciklama = "";
    public int EDevletDurum;
    public string Telefon = "";
    public string Faks = "";
    public string Email = "";
    public string EiSaticiVkno = "";
    public string EiSaticiUnvan = "";
    public string EiAliciVkno = "";
    public string EiAliciUnvan = "";
    public string EiIslemBaslatanVkno = "";
    public string EiIslemBaslatanUnvan = "";
    public string EiTasiyiciVkno = "";
    public string EiTasiyiciUnvan = "";
    public string EiAracPlaka = "";
    public string EiDorsePlaka = "";
    public string EiSoforAdSoyad = "";
    public string EiSoforId = "";
    public string EiTeslimatTanim = "";
    public string EiTeslimatAdres = "";
    public string EiTeslimatIlce = "";
    public string EiTeslimatIl = "";
    public string EiTeslimatUlke = "";
    public string EiTasiyiciPostaKutusu = "";
    public string KdvSizlikKodu = "";
    public string KdvAciklama = "";
    public int SubeId;
    public int DepoId;
    public int ProjeId;
    public int MasMerId;
    public int? EfatTuru;
    public int? EfaturaDurum;
    public decimal Ind1, Ind2, Ind3;
    public decimal IndOran1, IndOran2, IndOran3;
    public decimal Ek1, Ek2, Ek3;
    public decimal EkOran1, EkOran2, EkOran3;
    public string Iade1No = "";
    public DateTime? Iade1Tarihi;
    public string Iade2No = "";
    public DateTime? Iade2Tarihi;
    public string IrsaliyeNo = "";
    public DateTime? IrsaliyeTarihi;
    public decimal NToplam;
    public decimal VergiToplam;
    public string FisAciklama = "";
    public string Firma = "";
    public string IptalAciklama = "";
    public decimal Kdv;
    public decimal GToplam;
    public int OdemeHesapId;
    public decimal OdenenTutar;
}

public sealed class FaturaVergiSatiri
{
    public int FaturaVergiId;
    public int VergiId;
    public int Tip;
    public string Kodu = "";
    public string Aciklama = "";
    public decimal Oran;
}

public sealed class FaturaIrsaliyeSatiri
{
    public string IrsaliyeNo = "";
    public DateTime IrsaliyeTarihi = DateTime.Today;
}

public sealed class FaturaKalem
{
    public int StokId;
    public int HesapId;
    public string Adi = "";
    public string Barkod = "";
    public string Kodu = "";
    /// <summary>
    /// With the default quantity of 1, Brut equals the unit price.
    /// </summary>
    public decimal Adet = 1;
    public string Birim = "ADET";
    public decimal BFiyat;
    public decimal KdvOran;
    public decimal OtvOran;
    public decimal OivOran;
    public string TevOran = "";
    public string TevKanunKodu = "";
    public string TevKanunAciklama = "";
    public string KdvSizlikKodu = "";
    public string KdvMuafAciklama = "";
    /// <summary>
    /// The exemption code falls back to the withholding law code when no VAT exemption code is set.
    /// </summary>
    public string MuafKoduGoster => KdvSizlikKodu.Length > 0 ? KdvSizlikKodu : TevKanunKodu;
    public string MuafAciklamaGoster => KdvMuafAciklama.Length > 0 ? KdvMuafAciklama : TevKanunAciklama;
    public bool KdvDahil;
    public decimal SatirInd1, SatirInd2, SatirInd3;
    public decimal OrijinalAdet;
    public string Aciklama = "";
    public decimal SatisFiyati;
    public bool SatisFiyatiKdvDahil;
    public decimal SatisKdvOran;
    /// <summary>
    /// A line with no stock item but an account is treated as a service line.
    /// </summary>
    public bool Hizmet => StokId <= 0 && HesapId > 0;

    public decimal Brut => Adet * BFiyat;
    /// <summary>
    /// The three discounts compound rather than add: 10% and 5% on a Brut of 100 give 100 × 0.9 ×
    /// 0.95 = 85.5, not 85.
    /// </summary>
    public decimal Net => Brut * (1 - SatirInd1 / 100) * (1 - SatirInd2 / 100) * (1 - SatirInd3 / 100);
    public decimal Otv => Net * OtvOran / 100;
    public decimal Oiv => Net * OivOran / 100;
    /// <summary>
    /// ÖTV and ÖİV are added to the net before VAT, so VAT is also charged on them.
    /// </summary>
    public decimal KdvMatrah => Net + Otv + Oiv;
    public decimal KdvTutar => KdvMatrah * KdvOran / 100;
    /// <summary>
    /// Worked example: Adet 2, BFiyat 50, no discounts or extra taxes, KdvOran 20 gives Net 100,
    /// KdvTutar 20 and Toplam 120.
    /// </summary>
    public decimal Toplam => KdvMatrah + KdvTutar;
    /// <summary>
    /// Only the displayed price is grossed up; BFiyat itself stays VAT-exclusive in every
    /// calculation above.
    /// </summary>
    public decimal GorunenFiyat => KdvDahil ? BFiyat * (1 + KdvOran / 100) : BFiyat;

    /// <summary>Fatura kayıtlarındaki KDV dahil satış tutarını KDV hariç geri kazanır.</summary>
    public decimal SatisFiyatiHaric => SatisFiyatiKdvDahil && KdvOran > 0
        ? SatisFiyati / (1 + KdvOran / 100)
        : SatisFiyati;

    /// <summary>Önce alış kalemini çalışmanın KDV hariç tabanına getirir,
    /// sonra satış-alış farkını aynı KDV hariç tabanda hesaplar.</summary>
    public decimal BFiyatNet => BFiyat * (1 - SatirInd1 / 100) * (1 - SatirInd2 / 100) * (1 - SatirInd3 / 100);
    /// <summary>
    /// Profit is relative to discounted cost: cost 80 and VAT-exclusive sale 100 give (100 − 80) /
    /// 80 × 100 = 25. A zero or negative cost returns 0 instead of dividing by it.
    /// </summary>
    public decimal KarYuzde => BFiyatNet > 0
        ? (SatisFiyatiHaric - BFiyatNet) / BFiyatNet * 100
        : 0;
}

public sealed record FisTur(int Id, string Ad)
{
    /// <summary>
    /// Wherever the record is turned into text, only its name appears.
    /// </summary>
    public override string ToString() => Ad;
}

public sealed record FaturaTanim(int Id, string Ad)
{
    /// <summary>
    /// Like FisTur, text conversion shows only the name.
    /// </summary>
    public override string ToString() => Ad;
}

/// <summary>Hazırlanan faturanın başlık, satır ve notu.</summary>
public sealed record HazirFaturaKaynak(FaturaBaslik Baslik, List<FaturaKalem> Satirlar, string Not);

/// <summary>Faturayla birlikte taşınan kod, ad, adres ve döviz bilgisi.</summary>
public sealed record FaturaCari(
    int HesapId, string Kodu, string Unvan, string Adres1, string Adres2,
    string Vd, string VdNo, string Doviz, string Aciklama = "")
{
    /// <summary>
    /// Text conversion shows the code and title together, e.g. "120 — Name".
    /// </summary>
    public override string ToString() => $"{Kodu} — {Unvan}";
}
