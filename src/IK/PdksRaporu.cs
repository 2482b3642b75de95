namespace ElmeMex.Masaustu.IK;

/// <summary>PDKS hareketi — cihazdan gelen ham giriş/çıkış kaydı.</summary>
public sealed class IkPdks
{
    public int      Id;
    public int      PersonelId;
    /// <summary>
    /// Defaults to the local clock at construction, so a record whose time is never set carries its
    /// creation moment.
    /// </summary>
    public DateTime Zaman       = DateTime.Now;
    public int      Yon;                     // 1 giriş · 2 çıkış
    /// <summary>
    /// Any Yon other than 1 or 2 shows as a dash.
    /// </summary>
    public string   YonAdi  => Yon == 1 ? "Giriş" : Yon == 2 ? "Çıkış" : "—";
    public string   Cihaz       = "";
    public int      Kaynak;                  // 0 elle · 1 excel · 2 cihaz
    /// <summary>
    /// Every value other than 1 or 2, including unknown codes, shows as Elle.
    /// </summary>
    public string   KaynakAdi => Kaynak == 1 ? "Excel" : Kaynak == 2 ? "Cihaz" : "Elle";
    public string   Aciklama    = "";
    // görüntü
    public string   PersonelAdi = "";
    public string   SicilNo     = "";
    public string   DepartmanAdi = "";
}

/// <summary>Bir personelin bir günlük özeti — geç kalma, erken çıkma, fazla mesai.</summary>
public sealed class IkPdksGun
{
    public int       PersonelId;
    public string    PersonelAdi  = "";
    public string    SicilNo      = "";
    public string    DepartmanAdi = "";
    public DateTime  Tarih;
    public string    VardiyaKodu  = "";
    public DateTime? PlanBas, PlanBit;        // planlanan giriş/çıkış
    public DateTime? Ilk, Son;                // ilk giriş / son çıkış (fiili)
    public int       HareketSayisi;           // gün içindeki hareket sayısı
    public int       CalismaDk;               // fiili çalışma
    public int       GecKalmaDk;              // plandan geç başlama
    public int       ErkenCikisDk;            // plandan erken bitirme
    public int       FazlaDk;                 // plan sonrası
    public string    Durum = "";
}
