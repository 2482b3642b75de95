/*
 * Lists rental customers in a grid with add, edit and delete. Getir loads customers for the chosen
 * state from RentCarMusteriServis and filters them by the search text. SatirDegerleri turns each
 * customer into a row matching the columns set up in KolonlariKur. Add and edit open
 * RentCarMusteriKartForm and reload the list after an OK result, and delete passes several checks
 * before calling the service.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kiralama Müşterileri ekranı.</summary>
public sealed class RentCarMusteriListForm : BaseListForm<RentCarMusteri>
{
    protected override string EkranBaslik => "Kiralama Müşterileri";
    protected override string AramaIpucu => "Ad soyad / telefon ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    /// <summary>
    /// The log source and the undo target both name RENTCAR_MUSTERI, and log entries are keyed by
    /// the customer Id.
    /// </summary>
    protected override string LogKaynak => "RENTCAR_MUSTERI";
    protected override int LogKayitId(RentCarMusteri m) => m.Id;
    protected override (string, string)? GeriAlHedef => ("RENTCAR_MUSTERI", "MUSTERIID");

    /// <summary>
    /// Column order must match the value order in SatirDegerleri: eight columns, eight values.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("adSoyad", "Ad Soyad", 20);
        Kol("tcKimlikNo", "TC Kimlik", 12);
        Kol("pasaportNo", "Pasaport", 12);
        Kol("uyruk", "Uyruk", 12);
        Kol("telefon", "Telefon", 14);
        Kol("email", "E-Posta", 18);
        Kol("ehliyetNo", "Ehliyet No", 12);
        Kol("dogumTarihi", "Doğum Tarihi", 12, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<RentCarMusteri> Getir(GridSorgu sorgu)
    {
        var liste = RentCarMusteriServis.Musteriler(sorgu.Durum);
        // An empty search after trimming returns the whole list. Otherwise the name, phone or TC
        // number must contain the text, ignoring case, so "532" matches the phone 0532 111 22 33.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(m => m.AdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || m.Telefon.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || m.TcKimlikNo.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing birth date shows as empty text, and a present one as, for example, 05.03.1990.
    /// </summary>
    protected override object[] SatirDegerleri(RentCarMusteri m) =>
    [
        m.AdSoyad, m.TcKimlikNo, m.PasaportNo, m.Uyruk, m.Telefon, m.Email, m.EhliyetNo,
        m.DogumTarihi?.ToString("dd.MM.yyyy") ?? ""
    ];

    protected override string OzetMetni(IReadOnlyList<RentCarMusteri> k) => $"{k.Count} müşteri";
    protected override string DosyaAdi() => "RentCarMusterileri";

    protected override void YeniEkle()
    {
        // The grid is reloaded only when the card closes with OK.
        using var f = new RentCarMusteriKartForm(null);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Duzenle(RentCarMusteri m)
    {
        using var f = new RentCarMusteriKartForm(m);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(RentCarMusteri m)
    {
        // Checks run in order: already deleted records, then full authority, then a Yes
        // confirmation. Only after all three is the customer deleted and the list reloaded.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Müşteri silme yetkiniz yok.", icon: System.Windows.Forms.MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"\"{m.AdSoyad}\" müşterisi silinsin mi?",
            botonlar: System.Windows.Forms.MessageBoxButtons.YesNo, icon: System.Windows.Forms.MessageBoxIcon.Question)
            != System.Windows.Forms.DialogResult.Yes) return;
        RentCarMusteriServis.MusteriSil(m.Id, m.AdSoyad);
        Yenile();
    }
}
