namespace ElmeMex.Masaustu.IK;

// Bordro, izin, PDKS ve personel ekranlarının kullandığı sabit kodlar.
// Değerler kayıtlarda ve kod listelerinde (IkSabit, IkTanimServis) tutulan sayılarla aynıdır.

/// <summary>Ücret tipi (IkSabit.UcretTipleri).</summary>
public static class IkUcretTipi
{
    public const int Aylik = 0;
    public const int Gunluk = 1;
    public const int Saatlik = 2;
}

/// <summary>Ücretin brüt mü net mi girildiği (IkSabit.BrutNet).</summary>
public static class IkUcretBrutNet
{
    public const int Brut = 0;
    public const int Net = 1;
}

/// <summary>Ek ödeme / kesinti hesaplama türü (IkTanimServis.HesaplamaTurleri).</summary>
public static class IkEkHesaplama
{
    public const int Sabit = 0;
    public const int Yuzde = 1;
    public const int GunlukYevmiye = 2;
}

/// <summary>Ek ödeme mi kesinti mi (IkTanimServis.EkOdemeTurleri).</summary>
public static class IkEkKayitTurleri
{
    public const int EkOdeme = 0;
    public const int Kesinti = 1;
}

/// <summary>Ek ödeme / kesintinin brüt mü net mi işlendiği (IkTanimServis.HesapSekilleri).</summary>
public static class IkEkHesapSekli
{
    public const int Brut = 0;
    public const int Net = 1;
}

/// <summary>Mesai tanımının birimi (IkTanimServis.MesaiBirimleri).</summary>
public static class MesaiBirim
{
    public const int Saat = 0;
    public const int Gun = 1;
}

/// <summary>Takvim gün tipi: IK_VARDIYA_PLAN.GUNTIP (0 / 1) ve resmî tatil takviminden gelenler.</summary>
public enum IkGunTipi { Normal = 0, HaftaTatili = 1, ResmiTatil = 2, YarimGun = 3 }

/// <summary>Personel hareket tipi (IkSabit.HareketTipAdi).</summary>
public enum IkHareketTip { Giris = 1, Cikis = 2 }

/// <summary>Sözleşme türü (kod listesi SOZLESME).</summary>
public enum IkSozlesmeTuru { Belirsiz = 0, Belirli = 1 }

/// <summary>SGK belge (sigorta) türü (kod listesi SGKBELGE).</summary>
public enum IkSgkTur { NormalEYk = 1 }

/// <summary>Engellilik derecesi (kod listesi ENGELLILIK).</summary>
public enum IkEngelDerece { Yok = 0 }

/// <summary>PDKS hareketinin yönü (IkPdks.Yon).</summary>
public enum IkIslemTuru { Belirsiz = 0, Giris = 1, Cikis = 2 }
