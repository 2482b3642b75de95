using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Mutabakat mektuplarının e-postayla gönderimi: her cari için PDF mektup üretilir, web cevap
/// kaydı hazırlanır (MerkezHazirla), şablondan doldurulan HTML mail PDF ekli gönderilir ve sonuç
/// detaya işlenir. E-postası olmayan cari hata olarak işaretlenir.
/// </summary>
public sealed class MutabakatGonderForm : TopluGonderForm
{
    private readonly MutabakatBaslik _b;
    private readonly List<MutabakatDetay> _hedef;
    private readonly SmtpAyar _ayar;
    private MutabakatServis.FirmaBilgi _firma = null!;
    private string _klasor = "";

    /// <summary>Carinin PDF mektup dosya adı: "Mutabakat_{no}_{cari kodu}.pdf".</summary>
    public static string PdfAdi(MutabakatBaslik b, MutabakatDetay d)
    {
        string kod = string.Concat((d.Kodu.Length > 0 ? d.Kodu : d.HesapId.ToString()).Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_'));
        return $"Mutabakat_{b.Id}-{d.DetayId}_{kod}.pdf";
    }

    public MutabakatGonderForm(MutabakatBaslik b, List<MutabakatDetay> hedef, SmtpAyar ayar)
        : base("CyvoDor — Mutabakat Mail Gönderimi", $"Mutabakat Maili — {hedef.Count} cari", 840,
            new[] { ("Kod", 12), ("Cari", 30), ("E-posta", 26), ("Sonuç", 32) },
            hedef.Select(d => new object[] { d.Kodu, d.Ad, d.Email }))
    {
        _b = b; _hedef = hedef; _ayar = ayar;
    }

    protected override void Hazirla()
    {
        _firma = MutabakatServis.Firma();
        _klasor = Path.Combine(Path.GetTempPath(), "CyvoDor", "Mutabakat");
        Directory.CreateDirectory(_klasor);
    }

    protected override string SatirDurumu(int i) => $"{i + 1}/{_hedef.Count} — {_hedef[i].Ad}";

    protected override string SatirGonder(int i)
    {
        MutabakatDetay d = _hedef[i];
        if (MailServis.Adresler(d.Email).Count == 0) throw new InvalidOperationException("Carinin e-posta adresi yok.");
        string pdf = Path.Combine(_klasor, PdfAdi(_b, d));
        if (!MutabakatRapor.PdfKaydet(_b, d, _firma, pdf))
            throw new InvalidOperationException("PDF üretilemedi (PDF yazıcısı bulunamadı).");
        // The reply page needs the central record before the link in the mail is opened.
        try { MutabakatServis.MerkezHazirla(_b, d, _firma); } catch { /* web cevabı olmadan da mail gider */ }
        MailServis.Gonder(_ayar, d.Email, MutabakatMail.Konu(_b, d, _firma), MutabakatMail.Html(_b, d, _firma),
            new[] { (pdf, PdfAdi(_b, d)) });
        MutabakatServis.GonderildiIsaretle(d, d.Email);
        return "Gönderildi";
    }

    protected override void SatirHatasi(int i, Exception ex)
    {
        try { MutabakatServis.GonderimHatasi(_hedef[i], ex.Message); } catch { }
    }
}
