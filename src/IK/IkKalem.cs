namespace ElmeMex.Masaustu.IK;

/// <summary>Bordro kalem tipleri.</summary>
public static class IkKalemTip
{
    /// <summary>
    /// These values are stored on items as plain ints; changing a number would change the meaning
    /// of existing items.
    /// </summary>
    public const int Gun = 1;          // Ücret
    public const int Mesai = 2;        // Mesai ücreti
    public const int EkOdeme = 3;      // Ek ödeme
    public const int BrutKesinti = 4;  // Brütten kesinti
    public const int NetKesinti = 5;   // Netten kesinti
    public const int Avans = 6;        // Avans
    public const int Icra = 7;         // İcra / nafaka
    public const int Bes = 8;          // Bireysel emeklilik katkısı

    /// <summary>Kalem tipinin görünen adı.</summary>
    public static string Ad(int tip) => tip switch
    {
        Gun        => "Ücret",
        Mesai      => "Mesai",
        EkOdeme    => "Ek Ödeme",
        BrutKesinti=> "Brüt Kesinti",
        NetKesinti => "Net Kesinti",
        Avans      => "Avans",
        Icra       => "İcra / Nafaka",
        Bes        => "BES",
        _ => "",
    };

    /// <summary>Brüt üzerinden işleyen kalem mi.</summary>
    public static bool Brut(int tip) => tip is Gun or Mesai or EkOdeme or BrutKesinti;
}

/// <summary>Bordroya akan tek kalem — ekranın gösterdiği ile hesabın aynı olması için tek nesne.</summary>
public sealed class IkBordroKalem
{
    /// <summary>
    /// Tip holds an IkKalemTip value; an unknown number shows an empty name.
    /// </summary>
    public int Tip, KaynakId, Sira;            // Tip: IkKalemTip
    public string Kodu = "", Adi = "";
    /// <summary>
    /// Tutar is the amount written to the payroll and the one the return summary adds up for
    /// SGK-liable extra payments.
    /// </summary>
    public decimal Miktar, BirimFiyat, Tutar;  // Tutar: bordroya yazılan TL
    public decimal NetHedef;
    /// <summary>
    /// Every item is liable to SGK, income tax and stamp tax by default; an exemption has to be
    /// switched off on the item.
    /// </summary>
    public bool SgkTabi = true, GvTabi = true, DvTabi = true;
    public bool UcretParcasi;

    public string TipAdi => IkKalemTip.Ad(Tip);
    /// <summary>
    /// Shallow copy; every field is a value type or an immutable string, so the copy can be edited
    /// on its own.
    /// </summary>
    public IkBordroKalem Kopya() => (IkBordroKalem)MemberwiseClone();
}

public sealed record IkEkGirdi(IkEkOdemeTanim Tanim, decimal Deger, bool Net, string Kaynak);
public sealed record IkIcraGirdi(int Id, string Ad, bool Nafaka, decimal AylikTutar, decimal Oran, decimal? KalanBorc, int Sira);
