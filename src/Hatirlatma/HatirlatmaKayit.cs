/*
 * Holds one reminder row as read and written by HatirlatmaServis; GecmisAcik flags an uncompleted
 * reminder whose time is earlier than local now.
 */
namespace ElmeMex.Masaustu.Hatirlatma;

public sealed class HatirlatmaKayit
{
    public int Id;
    public string Baslik = "";
    public string Aciklama = "";
    public DateTime Tarih;
    public DateTime? Bitis;
    public decimal? Tutar;
    public bool Tamamlandi;
    public string KaynakModul = "";
    public int KaynakId;

    public bool GecmisAcik => !Tamamlandi && Tarih < DateTime.Now;

    /// <summary>Randevu/rezervasyon bloğu oluşturmak için: Bitis yoksa Tarih+30 dk.</summary>
    public DateTime EfektifBitis => Bitis.HasValue && Bitis.Value > Tarih ? Bitis.Value : Tarih.AddMinutes(30);
}
