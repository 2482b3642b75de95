/*
 * Carries data rows for cheque books, their individual cheque leaves and candidate cheque numbers.
 * Computed properties turn the stored counts and status ids into display values on every read.
 */
using System;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

// Çek karnesi ve karne detay satırları.
public sealed class CekKarneSatir
{
    public int KarneId;
    public int BankaHesapId;
    public int BankaId;
    public DateTime? BasimTarihi;
    public DateTime? TeslimTarihi;
    public int Miktar;
    public int Kullanilan;
    public int IptalIade;
    /// <summary>
    /// Example: Miktar 25, Kullanilan 10 and IptalIade 3 give Kalan 12.
    /// </summary>
    public int Kalan => Miktar - Kullanilan - IptalIade;

    public string BankaHesapKodu = "";
    public string BankaHesapAdi = "";
    public string BankaAdi = "";
    public string BankaSube = "";
    public string Seri = "";
    public string IlkNo = "";
    public string SonNo = "";
}

public sealed class CekKarneDetaySatir
{
    public int DetayId;
    public int? CekId;
    public int? CekDurumId;
    public int SonCekDurumId;
    public int? IptalIade;
    public DateTime? IadeTarihi;
    public DateTime? Vade;
    public decimal Tutar;

    /// <summary>
    /// Status names are looked up in MuhasebeFisTuruKatalogu on each read; a null, zero or negative
    /// id, or one the catalog does not return, yields an empty string.
    /// </summary>
    public string CekDurumAdi => CekDurumId is > 0 ? MuhasebeFisTuruKatalogu.Bul(CekDurumId.Value)?.Adi ?? "" : "";
    public string SonCekDurumAdi => SonCekDurumId > 0 ? MuhasebeFisTuruKatalogu.Bul(SonCekDurumId)?.Adi ?? "" : "";
    /// <summary>
    /// A value of 1 shows İPTAL and 2 shows İADE; null or any other value shows nothing.
    /// </summary>
    public string DigerDurum => IptalIade switch { 1 => "İPTAL", 2 => "İADE", _ => "" };
    public string Seri = "";
    public string CekNo = "";
    public string Aciklama = "";
    public string Firma = "";
    public string Doviz = "";
    public string Banka = "";
}

public sealed record CekNoAday(
    int DetayId, string Seri, string CekNo,
    int BankaHesapId, string BankaHesapKodu, string BankaHesapAdi, int BankaId, string BankaAdi, string BankaSube)
{
    /// <summary>
    /// The display text is the series directly followed by the cheque number, so series A with
    /// number 123 shows as A123.
    /// </summary>
    public override string ToString() => Seri + CekNo;
}
