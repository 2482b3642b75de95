namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Tablo aktarımının meta verisi: ana tablo, kimlik/tarih/no/tutar/açıklama kolonları,
/// aktarılacak kolonlar ve detay tabloları.
/// </summary>
public sealed record AktarimTanim(
    string Ad, string Tablo, string Id, string Tarih, string No, string Tutar, string Aciklama,
    string[] Kolonlar,
    AktarimDetay[] Detaylar);

/// <summary>Detay satırı tablosu — FK kolonu, aktarılacak kolonlar, isteğe bağlı miktar kolonu
/// ve ek SET ifadeleri.</summary>
public sealed record AktarimDetay(
    string Tablo, string Fk, string[] Kolonlar, string Miktar = null, string[] EkSet = null);

/// <summary>Belge önizleme satırı.</summary>
public sealed class AktarimBelge
{
    /// <summary>
    /// Number of the transfer type this preview row belongs to, kept together with the Tur text.
    /// </summary>
    public int TurNo;
    public int Id;
    public string Tur = "";
    public string No = "";
    public DateTime? Tarih;
    public decimal Deger;
    public string Aciklama = "";
    /// <summary>
    /// Lets the preview list deleted documents and show them as deleted instead of leaving them
    /// out.
    /// </summary>
    public bool Silinmis;
}
