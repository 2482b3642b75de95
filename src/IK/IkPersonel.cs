using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

/// <summary>İK'nin ham VERİ kayıtları — Nova'nın diğer ekranları (Dışa Aktar/ Depolar) da kullanan sözleşmeler.</summary>
public sealed class IkPersonel
{
    /// <summary>
    /// Sil is an int rather than a bool, so code testing it must compare values, not truthiness.
    /// </summary>
    public int Id, Sil, Engellilik, IsyeriId, DepoId, DepartmanId, PozisyonId, UnvanId, YoneticiId;
    /// <summary>
    /// All dates are nullable; an empty CikisTarihi is what separates a current employee from one
    /// who has left.
    /// </summary>
    public DateTime? DogumTarihi, IseGirisTarihi, KidemBaslangic, CikisTarihi, SozlesmeBitis, DenemeBitis;
    public int SigortaTuru, CalismaSekli, SozlesmeTuru;
    /// <summary>
    /// Ucret alone is ambiguous; UcretTipi and UcretBrutNet say how the amount is to be read.
    /// </summary>
    public bool BesKatilim; public int UcretTipi, UcretBrutNet; public decimal Ucret;
    public bool Askida, TesvikUygula;
    public DateTime? EvlilikTarihi, EmeklilikTarihi, MezuniyetTarihi, VizeBaslangic, VizeBitis,
        DevirTarihi, GrubaGiris, TesvikBaslangic, TesvikBitis, OncekiKidemOdemeTarihi;
    public int MaasGunu, SigortaKolu, YakinEngellilik, OncekiEksikGun, OncekiKidemGun;
    /// <summary>
    /// Rates and carried-over tax bases are decimal so money and percentages keep exact values.
    /// </summary>
    public decimal KismiSureliGun, BesOran, BesEkTutar, DevirGvMatrah, DevirAsgariGvMatrah,
        DevirOncekiUcret, GvIndOran, DvIndOran;
    public string SicilNo = "", Tckn = "", Adi = "", Soyadi = "", Cinsiyet = "", DogumYeri = "",
        Uyruk = "", BabaAdi = "", AnaAdi = "", MedeniHal = "", KanGrubu = "", SaglikNotu = "", CepTel = "",
        EvTel = "", Email = "", Il = "", Ilce = "", Adres = "", EgitimDurumu = "", Okul = "", Bolum = "",
        IsyeriAdi = "", DepoAdi = "", DepartmanAdi = "", PozisyonAdi = "", UnvanAdi = "", YoneticiAdi = "",
        MeslekKodu = "", CikisKodu = "", CikisNedeni = "", Banka = "", Iban = "", Aciklama = "";
    public string IlkSoyadi = "", KimlikTuru = "", SeriNo = "", CuzdanNo = "", NufusIl = "", NufusIlce = "",
        NufusMahalle = "", NufusKayitNo = "", Adres2 = "", BarinmaAdres = "", PostaKodu = "", Tel2 = "", Email2 = "",
        KepAdres = "", YabanciDil = "", ArgeProjeKodu = "", Ehliyet = "", PasaportNo = "", AnneKizlikSoyadi = "",
        Askerlik = "", TecilNedeni = "", OdemeSekli = "", OdemeDoviz = "", BordroTipi = "", Gorevi = "",
        PersonelGrubu = "", Birim = "", LojmanOda = "", Dolap = "", PdksKartNo = "", PdksId = "", BankaKodu = "",
        BankaSubeKodu = "", HesapNo = "", SgkNo = "", GorevKodu = "", SgkKanunKodu = "", SgkMeslekKodu = "",
        IskurMeslekKodu = "", IskurCikisKodu = "";
    /// <summary>
    /// SGK bildirgesinde (İşe Giriş/Değişiklik) “meslek kodu” alanına yazılan kod: ① SGK meslek
    /// kodu varsa o (genelde İŞKUR'un 5 haneli kodu — zorunlu gibi giriş anında geçer) … ② … yoksa
    /// (enformel/eski personel) bayraklı <c>MeslekKodu</c> (çoğu zaman düz 6 haneli), o da yoksa boş.
    /// </summary>
    public string EtkinMeslekKodu => SgkMeslekKodu.Length > 0 ? SgkMeslekKodu : MeslekKodu;
    /// <summary>
    /// Trim drops the stray space when either name part is empty, so "Ali" plus "" gives "Ali", not
    /// "Ali ".
    /// </summary>
    public string AdSoyad => (Adi + " " + Soyadi).Trim();
    /// <summary>
    /// Two spaces separate name and registry number; without a number only the name is shown, e.g.
    /// "Ali Veli  (1024)".
    /// </summary>
    public override string ToString() => SicilNo.Length > 0 ? $"{AdSoyad}  ({SicilNo})" : AdSoyad;
}
