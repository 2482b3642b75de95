/*
 * Quote models: a header, line items that compute their own net, VAT and gross amounts, attached
 * condition texts, and ready-made condition definitions. Two records carry the sender company
 * details and a quote with its lines as an invoice source. Only TeklifKalem holds logic; the other
 * types carry data with non-null string defaults.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Teklif başlığı (TEKLIF).</summary>
public sealed class TeklifBaslik
{
    public int TeklifId { get; set; }
    public string TeklifNo { get; set; } = "";
    public DateTime Tarih { get; set; } = DateTime.Today;
    public DateTime? Vade { get; set; }
    public int HesapId { get; set; }
    public string Unvan { get; set; } = "";
    public int SubeId { get; set; }
    public string Doviz { get; set; } = "TL";
    /// <summary>
    /// The exchange rate defaults to 1, which fits the TL default currency above.
    /// </summary>
    public decimal Kur { get; set; } = 1m;
    public string Aciklama { get; set; } = "";
    public decimal TTutar { get; set; }
    public bool FtKesildi { get; set; }
    public int FatId { get; set; }
}

/// <summary>Teklif satırı (TEKLIFDETAY). BFiyat KdvDahil ise KDV dahil birim fiyattır.</summary>
public sealed class TeklifKalem
{
    public int StokId { get; set; }
    public string Barkod { get; set; } = "";
    public string Adi { get; set; } = "";
    public string Marka { get; set; } = "";
    public decimal Miktar { get; set; }
    public string Birim { get; set; } = "ADET";
    public decimal BFiyat { get; set; }
    public decimal KdvOran { get; set; }
    public bool KdvDahil { get; set; }
    /// <summary>KDV hariç satır tutarı.</summary>
    public decimal Net => KdvDahil ? Math.Round(Miktar * BFiyat / (1m + KdvOran / 100m), 2) : Math.Round(Miktar * BFiyat, 2);
    /// <summary>
    /// VAT is the difference of the two rounded totals, so Net plus KdvTutar always equals Toplam
    /// exactly. Example: Miktar 3, BFiyat 10, KdvOran 20 with KdvDahil false gives Net 30.00,
    /// Toplam 36.00 and KdvTutar 6.00. With KdvDahil true it gives Toplam 30.00, Net 30/1.2 = 25.00
    /// and KdvTutar 5.00.
    /// </summary>
    public decimal KdvTutar => Toplam - Net;
    /// <summary>KDV dahil satır tutarı.</summary>
    public decimal Toplam => KdvDahil ? Math.Round(Miktar * BFiyat, 2) : Math.Round(Miktar * BFiyat * (1m + KdvOran / 100m), 2);
}

/// <summary>Teklife bağlı şart metni (TEKLIFSART).</summary>
public sealed class TeklifSart
{
    public int Id { get; set; }
    public int? TanimId { get; set; }
    public string Metin { get; set; } = "";
    public int Sira { get; set; }
}

/// <summary>Hazır teklif şartı tanımı (TEKLIFSARTTANIM).</summary>
public sealed class TeklifSartTanim
{
    public int Id { get; set; }
    public string Metin { get; set; } = "";
    public int Sira { get; set; }
    public override string ToString() => Metin;
}

/// <summary>Teklif çıktısındaki gönderen firma bilgisi.</summary>
public sealed record TeklifFirmaBilgi(string Unvan, string Adres, string Tel, string Email, string Web);

/// <summary>Tekliften fatura kaynağı (FaturaKartForm).</summary>
public sealed record TeklifFaturaKaynak(TeklifBaslik Teklif, List<TeklifKalem> Satirlar);
