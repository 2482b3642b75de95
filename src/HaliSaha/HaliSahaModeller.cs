namespace ElmeMex.Masaustu.HaliSaha;

/// <summary>SAHA tablosu.</summary>
public sealed class SahaTanim
{
    public int Id;
    public string Kodu = "";
    public string Adi = "";
    public decimal SaatlikUcret;          // varsayılan saatlik ücret
    public int? KiraStokId;               // kira stok kartı (STOK)
    public string Renk = "";
    public int Sira;
    /// <summary>
    /// Checked when subscription slots are validated: a start minute that is not a multiple of 60
    /// is refused.
    /// </summary>
    public bool TamSaatZorunlu;           // başlangıç dakikası 60'ın katı olmalı (ör. 18:00 giriş)
    public override string ToString() => Adi;
}

/// <summary>REZERVASYON + SAHA + CARI birleşik görünümü.</summary>
public sealed class Rezervasyon
{
    public int Id;
    public int SahaId;
    public string SahaAdi = "";
    public decimal SahaSaatlikUcret;
    public System.DateTime Tarih;
    public System.DateTime Baslangic;
    public System.DateTime Bitis;
    public int? CariId;
    public string MusteriAdi = "";
    public string MusteriTel = "";
    /// <summary>Görünen müşteri: ad yoksa cari numarası, o da yoksa "Misafir".</summary>
    public string MusteriGoster => MusteriAdi.Length > 0 ? MusteriAdi : (CariId is > 0 ? $"Cari #{CariId}" : "Misafir");
    public RezervasyonDurum Durum;
    public int? DepoFisId;
    public string Aciklama = "";
    public int? AboneId;                  // bağlıysa bu rezervasyon bir aboneliğin seansı
    public decimal BufeToplam;            // bu seansa bağlı bufe satırları toplamı
    public decimal? KiraTutar;            // Kapandı kaydında elle düzenlenen kira tutarı
    public decimal? BufeTutar;            // Kapandı kaydında elle düzenlenen bufe tutarı

    /// <summary>Canlı borç: süre × saat ücreti + bufe (Kapandı/İptal/Arızalı hariç).</summary>
    public decimal Borc => Durum is RezervasyonDurum.Kapandi or RezervasyonDurum.Iptal or RezervasyonDurum.Arizali ? 0 :
        System.Math.Round((decimal)(Bitis - Baslangic).TotalHours, 2) * SahaSaatlikUcret + BufeToplam;

    /// <summary>Kapandı kayıtlarında elle düzenlenmiş tutarlar (kira + bufe); açık seanslarda canlı hesaplanır.</summary>
    public decimal ToplamTutar => Durum switch
    {
        RezervasyonDurum.Kapandi => (KiraTutar ?? 0) + (BufeTutar ?? 0),
        RezervasyonDurum.Arizali => 0,
        _ => System.Math.Round((decimal)(Bitis - Baslangic).TotalHours, 2) * SahaSaatlikUcret + BufeToplam
    };

    /// <summary>
    /// Unknown status values fall back to the enum name.
    /// </summary>
    public string DurumAdi => Durum switch
    {
        RezervasyonDurum.Rezerve => "Rezerve",
        RezervasyonDurum.Oynaniyor => "Oynanıyor",
        RezervasyonDurum.Kapandi => "Kapandı",
        RezervasyonDurum.Iptal => "İptal",
        RezervasyonDurum.Arizali => "Arızalı",
        _ => Durum.ToString()
    };
}

/// <summary>REZERVASYON_SATIR — seansa bağlı bufe satırı.</summary>
public sealed class RezervasyonSatirKayit
{
    public int Id;
    public int RezervasyonId;
    public int StokId;
    public string StokAdi = "";
    public decimal Miktar;
    public decimal BFiyat;
    public decimal KdvOran;
    /// <summary>
    /// The total excludes VAT; KdvOran is not applied here.
    /// </summary>
    public decimal Tutar => Miktar * BFiyat;
}
