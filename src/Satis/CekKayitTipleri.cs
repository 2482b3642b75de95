/*
 * Provides the cheque/note type choices and the mutable record edited on a cheque transaction row.
 * The CekKayit name properties resolve their ids through CekTuruKatalogu and
 * MuhasebeFisTuruKatalogu at read time, so they follow the current id values.
 */
using System;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// ÇEKLER modülü çek türü seçimi.
/// </summary>
public sealed record CekTuru(int CekTurId, string Adi)
{
    /// <summary>
    /// Returns the name so list controls show it directly.
    /// </summary>
    public override string ToString() => Adi;
}

public static class CekTuruKatalogu
{
    /// <summary>
    /// Negative ids are the firm's own cheque and note, positive ids the customer's.
    /// </summary>
    public static readonly CekTuru[] Turler =
    {
        new(-1, "Kendi Çekimiz"),
        new(-2, "Kendi Senedimiz"),
        new(1, "Müşteri Çeki"),
        new(2, "Müşteri Senedi"),
    };

    /// <summary>
    /// An id not in the list falls back to its number as text, for example 5 gives "5".
    /// </summary>
    public static string Adi(int cekTurId)
        => Array.Find(Turler, t => t.CekTurId == cekTurId)?.Adi ?? cekTurId.ToString();
}

/// <summary>İşlem satırı: düzenlenen çek kaydı.</summary>
public sealed class CekKayit
{
    public int CekId;
    public int HesapId;
    public decimal Tutar;
    public decimal TlTutar;
    public int CekDurumId;
    public int SonCekDurumId;
    public int CekHesapId;
    public int SonHesapId;
    public int SonCekHesapId;
    public int SubeId;
    public int MasMerId;
    public int ProjeId;
    /// <summary>
    /// Null means no cheque-book number or voucher is linked.
    /// </summary>
    public int? CekNoId;
    public int? IlkFisId;
    public int? SonFisId;

    public string CekTurAdi => CekTuruKatalogu.Adi(CekTurId);
    /// <summary>
    /// Empty when the lookup finds no matching status.
    /// </summary>
    public string CekDurumAdi => MuhasebeFisTuruKatalogu.Bul(CekDurumId)?.Adi ?? "";
    public string SonCekDurumAdi => MuhasebeFisTuruKatalogu.Bul(SonCekDurumId)?.Adi ?? "";

    /// <summary>
    /// New records start as type 1, with today's dates and TL currency.
    /// </summary>
    public int CekTurId = 1;
    public string HesapKodu = "";
    public string HesapAdi = "";
    public DateTime Vade = DateTime.Today;
    public string CekNo = "";
    public string Banka = "";
    public string BankaSube = "";
    public string Sehir = "";
    public string Doviz = "TL";
    public string IlkSahibi = "";
    public string Notlar = "";
    public string TeslimEden = "";
    public string TeslimAlan = "";

    public DateTime TeslimTarihi = DateTime.Today;
    public string CekHesapKodu = "";
    public string CekHesapAdi = "";
    public string SonHesapAdi = "";
    public string SonCekHesapAdi = "";
}
