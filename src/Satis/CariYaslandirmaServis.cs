namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Cari hesap Vade/Yaşlandırma Analizi: açık fatura/belge bakiyeleri vade tarihine göre
/// gün-aralığı dilimlerine (0-30, 31-60, 61-90, 90+ gün vadesi geçmiş / zamanı gelmemiş 0-30, 31-60, 61-90, 90+) ayrılır.
/// </summary>
public sealed class CariYaslandirmaKalem
{
    public DateTime IslemTarihi, VadeTarihi;
    public string BelgeNo = "", FisTuru = "", Aciklama = "", YasGrubu = "";
    public decimal AcikTutar;
    /// <summary>
    /// For example, 12 means 12 days overdue, and -5 means due in 5 days.
    /// </summary>
    public int GecikmeGun;              // >0: vadesi geçmiş; <=0: zamanı gelmemiş
}

public sealed class CariYaslandirmaOzet
{
    public int HesapId, HesapTipId;
    public string Kodu = "", Unvan = "", HesapTipAdi = "";
    public string Doviz = "TL";
    /// <summary>
    /// These overdue buckets start at day 1, while the not-yet-due ones start at day 0, so a line
    /// due today falls in the first not-yet-due bucket.
    /// </summary>
    public decimal Gun1_30, Gun31_60, Gun61_90, Gun90Uzeri;       // vadesi geçmiş
    public decimal GelecekGun0_30, GelecekGun31_60, GelecekGun61_90, GelecekGun90Uzeri; // zamanı gelmemiş
    /// <summary>
    /// Avans is not part of Toplam, which is only the sum of the eight aging buckets.
    /// </summary>
    public decimal Avans;
    public decimal VadesiGecmisToplam => Gun1_30 + Gun31_60 + Gun61_90 + Gun90Uzeri;
    public decimal VadesiGelmemis => GelecekGun0_30 + GelecekGun31_60 + GelecekGun61_90 + GelecekGun90Uzeri;
    public decimal Toplam => VadesiGelmemis + VadesiGecmisToplam;
    public List<CariYaslandirmaKalem> AcikKalemler = new();
}
