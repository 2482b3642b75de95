/*
 * Data carriers for the current-account screens: search results, account types, the full account
 * card, trial-balance rows and cash/bank collection–payment rows. They hold values only; the
 * single behaviour is HesapTip returning its name from ToString.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Cari arama sonucu (CariServis.Ara).</summary>
public sealed record Cari(int HesapId, string Kodu, string Aciklama, string Gsm);

/// <summary>Hesap tipi (MOBIL_HESAPTIP).</summary>
public sealed record HesapTip(int Id, string Ad)
{
    /// <summary>
    /// Any control that shows the object as text, such as a combo box without a display member,
    /// shows the type's name.
    /// </summary>
    public override string ToString() => Ad;
}

/// <summary>Cari hesap kartı / liste satırı (MUH_HESAP).</summary>
public sealed class CariSatir
{
    public int HesapId { get; set; }
    public int HesapTipId { get; set; }
    public string TipAd { get; set; } = "";
    public string Kodu { get; set; } = "";
    public string Unvan { get; set; } = "";
    public string UnvaniHam { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string Adres { get; set; } = "";
    public string Adres2 { get; set; } = "";
    public string PostaKod { get; set; } = "";
    public string Il { get; set; } = "";
    public string Ilce { get; set; } = "";
    public string Vd { get; set; } = "";
    public string VdNo { get; set; } = "";
    public string Gsm { get; set; } = "";
    public string Email { get; set; } = "";
    public string Yetkili { get; set; } = "";
    /// <summary>
    /// Nullable, so "no term set" stays apart from a term of 0 days.
    /// </summary>
    public int? VadeGun { get; set; }
    public string OzelKod1 { get; set; } = "";
    public string OzelKod2 { get; set; } = "";
    /// <summary>
    /// A new card starts with a limit of 0.
    /// </summary>
    public decimal RiskLimiti { get; set; }
    public string Tapdk { get; set; } = "";
    public string TcKimlikNo { get; set; } = "";
    public string WebKullanici { get; set; } = "";
    public string WebSifre { get; set; } = "";
    /// <summary>
    /// A new card starts as active.
    /// </summary>
    public bool Aktif { get; set; } = true;
    public bool MaliyetFiyat { get; set; }
    /// <summary>
    /// Null means the account belongs to no group firm. GrupFirmaAdi then stays "".
    /// </summary>
    public int? GrupFirmaHesapId { get; set; }
    public string GrupFirmaAdi { get; set; } = "";
    /// <summary>
    /// HesapGrupId1 and HesapGrupId2 are nullable for accounts outside a group. Their names default
    /// to "".
    /// </summary>
    public int? HesapGrupId1 { get; set; }
    public int? HesapGrupId2 { get; set; }
    public string HesapGrup1Adi { get; set; } = "";
    public string HesapGrup2Adi { get; set; } = "";
    /// <summary>
    /// Unlike the other text fields, this one defaults to null rather than "".
    /// </summary>
    public string? EfaturaPk { get; set; }
    /// <summary>
    /// A new card starts in "TL".
    /// </summary>
    public string Doviz { get; set; } = "TL";
    /// <summary>Alt hesabı olmayan (uç) hesap.</summary>
    public bool UcHesap { get; set; } = true;
    /// <summary>Borç − alacak; bakiye doldurulmadıysa null.</summary>
    public decimal? Bakiye { get; set; }
    /// <summary>
    /// TopBorc and TopAlacak are null, like Bakiye, when totals were not loaded.
    /// </summary>
    public decimal? TopBorc { get; set; }
    public decimal? TopAlacak { get; set; }
}

/// <summary>Mizan / hesap bakiye raporu satırı (CariServis.MizanListele).</summary>
public sealed record HesapBakiyeSatir(int HesapId, string Kodu, string Unvan, int HesapTipId, string HesapTipAdi,
    decimal DevirBakiye, decimal DonemBorc, decimal DonemAlacak, decimal KalanBakiye, bool UcHesap);

/// <summary>Kasa/banka tahsilat-ödeme raporu satırı.</summary>
public sealed class TahsilatOdemeSatir
{
    public DateTime? Tarih { get; set; }
    public string FisNo { get; set; } = "";
    public string FisTuru { get; set; } = "";
    public string BelgeNo { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public string KasaBanka { get; set; } = "";
    public string KarsiHesap { get; set; } = "";
    public decimal Tahsilat { get; set; }
    public decimal Odeme { get; set; }
}
