using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Ecr;

/// <summary>Yazarkasa fişine gidecek tek kalem.</summary>
public sealed class EcrSatisKalem
{
    public string Ad = "";
    public ulong BirimKurus;
    public uint MiktarMilli;
    public ulong IndirimKurus;
    public byte Section;
    public EcrBirim Birim;
}

public sealed class EcrSatisSonuc
{
    public bool Basarili;
    public uint FisNo;
    public uint ZNo;
    public long ToplamKurus;
    public long KdvKurus;
    public string HataMesaj = "";

    /// <summary>Cihaz fişi kalem toplamından farklı basıldıysa uyarı metni; satış yine de
    /// başarılı sayılır ve <see cref="ToplamKurus"/> cihaz fişinin tutarıdır.</summary>
    public string UyariMesaj = "";
    public long[] SatirKurus = Array.Empty<long>();

    public EcrSatisSonuc Hata(string m) { Basarili = false; HataMesaj = m; return this; }
}

/// <summary>Etkin yazarkasa sağlayıcısına ve bekleme sırasındaki durum/iptal bildirimlerine erişim.</summary>
public static class Yazarkasa
{
    private static IYazarkasa? _saglayici;

    /// <summary>
    /// Created lazily from settings; Sifirla clears it so a changed type takes effect on the next
    /// access.
    /// </summary>
    public static IYazarkasa Saglayici => _saglayici ??= Olustur();

    /// <summary>Uzun süren adımlarda kullanıcıya gösterilecek durum mesajı.</summary>
    public static Action<string>? DurumBildir { get; set; }

    /// <summary>İşlemin iptal edilip edilmediği (POS formundaki Vazgeç düğmesi) —
    /// bekleme döngüleri bunu her dönüşte okur: kart beklerken vazgeçilebilir olmalı.</summary>
    public static Func<bool>? IptalKontrol { get; set; }

    internal static void Durum(string mesaj)
    {
        // Callback exceptions are swallowed so a UI fault cannot break a device wait loop.
        try { DurumBildir?.Invoke(mesaj); } catch { }
    }

    internal static bool IptalIstendi()
    {
        // With no callback, or one that throws, the result counts as not cancelled.
        try { return IptalKontrol?.Invoke() == true; } catch { return false; }
    }

    public static bool Aktif => Saglayici.Aktif;

    /// <summary>Sağlayıcıyı sıfırlar; bir sonraki çağrı ayarlardan yeniden oluşturur.</summary>
    public static void Sifirla() => _saglayici = null;

    private static IYazarkasa Olustur()
    {
        // A missing or unknown type falls back to INPOS.
        var tip = (Ayarlar.Al("YazarkasaTipi") ?? "INPOS").Trim().ToUpperInvariant();
        return tip switch
        {
            "INPOS" => new InposYazarkasa(),
            _ => new InposYazarkasa(), // bilinmeyen tip → INPOS
        };
    }
}
