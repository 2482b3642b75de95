namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// One production line built from a recipe; all cost, value and profit figures are derived from
/// Parti, Carpan, ReceteMaliyet and SatisFiyat.
/// </summary>
public sealed class UretimKalem
{
    public int ReceteId;
    public int MamulStokId;
    public string ReceteAdi = "";
    public string MamulAdi = "";
    public string Birim = "ADET";
    /// <summary>Parti başına üretilen mamul miktarı.</summary>
    public decimal Carpan = 1m;
    /// <summary>
    /// Number of recipe batches; Miktar, Toplam and SatisDegeri all scale with it.
    /// </summary>
    public decimal Parti;
    /// <summary>
    /// Total produced quantity; with Parti 3 and Carpan 10 this is 30 units.
    /// </summary>
    public decimal Miktar => Parti * Carpan;
    /// <summary>
    /// Cost of one batch; BirimMaliyet divides it by Carpan and Toplam multiplies it by Parti.
    /// </summary>
    public decimal ReceteMaliyet;
    /// <summary>Reçete maliyeti birim miktara oranlanır (reçete maliyeti 10 kg = 285 → 1 kg = 28,5).</summary>
    public decimal BirimMaliyet => Carpan > 0 ? ReceteMaliyet / Carpan : ReceteMaliyet;
    /// <summary>Üretilen parti maliyeti (Parti × reçete maliyeti).</summary>
    public decimal Toplam => Parti * ReceteMaliyet;
    public decimal SatisFiyat;
    /// <summary>Üretilen mamulün satış değeri (Miktar × SatisFiyat).</summary>
    public decimal SatisDegeri => Miktar * SatisFiyat;
    /// <summary>Satıştan elde edilen kar (SatisDegeri − Toplam maliyet).</summary>
    public decimal Kar => SatisDegeri - Toplam;
    /// <summary>Kar yüzdesi — satış değerine göre.</summary>
    public decimal? KarYuzde => SatisDegeri > 0 ? Kar / SatisDegeri * 100m : null;
}

/// <summary>Bir mamulün dönem genelindeki maliyet, kar ve fire analizi.</summary>
public sealed class UretimAnalizMamul
{
    public int StokId;
    public string Adi = "";
    public string Birim = "";
    public decimal Miktar;
    public decimal Maliyet;
    /// <summary>Birim satış fiyatı.</summary>
    public decimal SatisFiyat;
    /// <summary>Birim maliyet (Maliyet / Miktar).</summary>
    public decimal BirimMaliyet => Miktar != 0 ? Maliyet / Miktar : 0;
    /// <summary>Dönemdeki toplam satış değeri (Miktar × SatisFiyat).</summary>
    public decimal SatisDegeri => Miktar * SatisFiyat;
    /// <summary>Dönemdeki toplam kar (SatisDegeri − Maliyet).</summary>
    public decimal Kar => SatisDegeri - Maliyet;
    /// <summary>Kar yüzdesi — satış değerine göre.</summary>
    public decimal? KarYuzde => SatisDegeri > 0 ? Kar / SatisDegeri * 100m : null;
    /// <summary>Bu mamulün fire maliyeti.</summary>
    public decimal FireMaliyet;
    /// <summary>Bu mamulün üretildiği fiş sayısı.</summary>
    public int FisSayisi;
}

/// <summary>
/// Raw material consumed over the period, with its total quantity and cost.
/// </summary>
public sealed class UretimAnalizHammadde
{
    public int StokId;
    public string Adi = "";
    public string Birim = "";
    public decimal Miktar;
    public decimal Maliyet;
}

/// <summary>Üretim analizi — istenen dönemin mamul, hammadde ve günlük özeti.</summary>
public sealed class UretimAnalizi
{
    public List<UretimAnalizMamul> Mamuller = new();
    public List<UretimAnalizHammadde> Hammaddeler = new();
    /// <summary>
    /// One entry per day holding that day's total quantity and cost.
    /// </summary>
    public List<(DateTime Tarih, decimal Miktar, decimal Maliyet)> Gunluk = new();

    /// <summary>Dönem toplam maliyeti.</summary>
    public decimal Maliyet => Mamuller.Sum(m => m.Maliyet);
    /// <summary>Dönemdeki toplam satış değeri.</summary>
    public decimal SatisDegeri => Mamuller.Sum(m => m.SatisDegeri);
    /// <summary>Dönem toplam karı (SatisDegeri − Maliyet).</summary>
    public decimal Kar => SatisDegeri - Maliyet;
    /// <summary>
    /// Stored separately rather than summed from Mamuller, since one slip can produce several
    /// products and a sum would count it more than once.
    /// </summary>
    public int FisSayisi;
    /// <summary>Dönemdeki toplam fire maliyeti.</summary>
    public decimal FireMaliyet => Mamuller.Sum(m => m.FireMaliyet);
}

/// <summary>Eksik hammadde listesi — üretimden önce ihtiyaç / mevcut karşılaştırması.</summary>
public sealed class HammaddeIhtiyac
{
    public int StokId;
    public string StokAdi = "";
    public string Birim = "";
    public decimal Gereken;
    public decimal Mevcut;
    /// <summary>
    /// Clamped at zero, so surplus stock never yields a negative shortage; with Gereken 5 and
    /// Mevcut 8 this gives 0, not -3.
    /// </summary>
    public decimal Eksik => Math.Max(0, Gereken - Mevcut);
    public decimal BirimMaliyet;
}

/// <summary>
/// Bir sipariş kaleminin stok durumu: istenen ve mevcut miktar, reçete olup olmadığı,
/// üretilebilecek miktar ve eksik hammaddeler.
/// </summary>
public sealed record SiparisStokDurumu(
    int StokId,
    string Adi,
    string Birim,
    decimal Istenen,
    decimal Mevcut,
    bool ReceteVar,
    decimal Uretilebilir,
    IReadOnlyList<HammaddeIhtiyac> EksikHammaddeler);
