using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

// Master kayıt modelleri + kod tipi tanımları.

/// <summary>
/// İSG/SGK İŞVEREN kaydı. Şirketin kendine ait birden çok iş yeri olabilir
/// (ör. bir yer SGK'ye bildirimli, yazıhane öyle değil); her biri ayrı iş yeri.
/// Personelin İmza/BEYANNAMESİ'nde "IsverenTarafındanDoldurulacakBilgiler" olarak basılır;
/// çalıştığı iş yeri ona bağlanır.
/// </summary>
public sealed class IkIsyeri
{
    public int Id, DepoId, PersonelSayisi;
    /// <summary>
    /// Hazard class defaults to 1, so a new workplace starts in the lowest of the three classes
    /// until set otherwise.
    /// </summary>
    public int TehlikeSinifi = 1;                 // 1 Az · 2 Tehlikeli · 3 Çok Tehlikeli
    public string Adi = "", SgkSicilNo = "", SgkMudurluk = "", NaceKodu = "",
        VergiDairesi = "", VergiNo = "", Il = "", Ilce = "", Adres = "", Tel = "",
        IsverenVekili = "", Aciklama = "", DepoAdi = "";
    /// <summary>
    /// List and combo boxes show only the name, so two workplaces with the same name look identical
    /// there.
    /// </summary>
    public override string ToString() => Adi;
}

public sealed class IkDepartman
{
    /// <summary>
    /// UstId links to a parent department and YoneticiId to a manager; UstAdi and YoneticiAdi carry
    /// their display names.
    /// </summary>
    public int Id, UstId, YoneticiId, PersonelSayisi;
    public string Kodu = "", Adi = "", UstAdi = "", YoneticiAdi = "", GiderHesapKodu = "", Aciklama = "";
    /// <summary>
    /// With an empty code only the name is shown; otherwise it reads like "MUH — Muhasebe".
    /// </summary>
    public override string ToString() => Kodu.Length > 0 ? $"{Kodu} — {Adi}" : Adi;
}

public sealed class IkPozisyon
{
    /// <summary>
    /// NormKadro is the planned headcount and PersonelSayisi the actual one; the two are held side
    /// by side.
    /// </summary>
    public int Id, DepartmanId, NormKadro, PersonelSayisi;
    public string Adi = "", MeslekKodu = "", DepartmanAdi = "", Aciklama = "";
    public override string ToString() => Adi;
}

public sealed class IkKod : IkMerkezliKayit
{
    /// <summary>
    /// Sira sets the display order within a code type; Sistem marks codes that come with the
    /// program.
    /// </summary>
    public int Sira;
    public bool Sistem;
    public string Tip = "", Adi = "", Kodu = "";
}

/// <summary>Bir kod tipi: görünen ad, varsayılan kodlar ve koda sahip tip mi (TUİK illeri).</summary>
public sealed record IkKodTipi(string Tip, string Ad, (string Ad, string Kodu)[] Varsayilan, bool Kodlu = false);
