using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

/// <summary>Dönem bordrosu başlığı (IK_BORDRO)</summary>
public sealed class IkBordroBaslik
{
    public int Id, Yil, Ay, IsyeriId, Durum, ParametreId;
    public DateTime? HesapTarihi, OnayTarihi;
    /// <summary>
    /// Status 1 is approved; every other value is shown as draft.
    /// </summary>
    public bool Onayli => Durum == 1;
    public string DurumAdi => Onayli ? "Onaylı (kilitli)" : "Taslak";
    public string Hesaplayan = "", Onaylayan = "";
}

/// <summary>Bordro satırı — personel × dönem özeti</summary>
public sealed class IkBordroSatir
{
    public int Id, BordroId, PersonelId, UcretTipi, UcretBrutNet, SigortaTuru, DepartmanId, IsyeriId, Yil, Ay;
    public DateTime? IseGiris, Cikis;
    /// <summary>Anahtar kod değeri (bilinmiyorsa 0)</summary>
    public decimal this[string k] => D.TryGetValue(k, out var v) ? v : 0;
    /// <summary>
    /// Keys are case-insensitive, so "gv" and "GV" address the same value.
    /// </summary>
    public readonly Dictionary<string, decimal> D = new(StringComparer.OrdinalIgnoreCase);

    // Ekran/raporlama için çözülmüş alanlar
    public string AdSoyad = "", SicilNo = "", Tckn = "", Departman = "", MeslekKodu = "", KanunKodu = "", BordroTipi = "", Iban = "", Banka = "";
    public string EksikGunKodu = "", Uyari = "", Cinsiyet = "", IsyeriAdi = "", Pozisyon = "";
}

/// <summary>Manuel bordro girişi — tür: 1 mesai 2 ekÖdeme 3 sgkGün 4 eksikGün 5 kanun 6 ücret.</summary>
public sealed class IkBordroElle
{
    /// <summary>
    /// Values of Tur; they are separate from the item types used when posting to accounts.
    /// </summary>
    public const int Mesai = 1, EkOdeme = 2, SgkGun = 3, EksikGun = 4, Kanun = 5, Ucret = 6;
    public int PersonelId, Tur, KaynakId;
    public decimal Miktar;
    /// <summary>
    /// Marks Miktar as a net amount rather than a gross one.
    /// </summary>
    public bool Net;
    public string Kod = "";
}
