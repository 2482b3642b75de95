/*
 * Holds the data of a current-account reconciliation run and builds the email for each account in
 * it. A run has a header with counters, and each account has a detail with balances, send state
 * and reply. Subject and body templates come from stored parameters and fall back to built-in
 * defaults. Placeholders are filled from the header, the detail and the company info. The body is
 * split into paragraphs, HTML-encoded and placed in a fixed table layout with balance rows and two
 * reply links built from the detail's token.
 */
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Header of one run: the period, the account-type filter and the send/reply counters.
/// </summary>
public sealed class MutabakatBaslik
{
    public int Id;
    public DateTime Tarih1, Tarih2;
    public DateTime? Olusturma;
    public string HesapTipi = "", Filtre = "", Aciklama = "", Kullanici = "";
    public int Toplam, Gonderilen, Mutabik, MutabikDegil, Hata;
    /// <summary>
    /// Sent count minus both answered counts, so 10 sent, 6 agreeing and 1 disagreeing gives 3;
    /// Hata plays no part.
    /// </summary>
    public int Cevapsiz => Gonderilen - Mutabik - MutabikDegil;

    /// <summary>
    /// "120" and "320" have their own names; any other value, including empty, is shown as both
    /// groups.
    /// </summary>
    public string HesapTipiAdi =>
        HesapTipi == "120" ? "Alıcılar" : HesapTipi == "320" ? "Satıcılar" : "Alıcı + Satıcı";
}

/// <summary>
/// One account within a run, with its balances, send state and reply.
/// </summary>
public sealed class MutabakatDetay
{
    public int DetayId, MutabakatId, HesapId;
    public string Kodu = "", Aciklama = "", Unvani = "", Vd = "", VdNo = "", Email = "", Yetkili = "";
    public decimal Devir, DonemBorc, DonemAlacak, Bakiye;
    public string Doviz = "TL", BakiyeYon = "";

    /// <summary>
    /// Identifies this detail in the two reply links that Html builds.
    /// </summary>
    public Guid Token;
    /// <summary>
    /// Read by DurumMetni as 1 = awaiting reply, 2 = send error, anything else = not sent.
    /// </summary>
    public int GonderimDurum;
    public DateTime? GonderimTarihi;
    public string GonderimHata = "";
    public int HatirlatmaSayisi;
    /// <summary>
    /// 1 = agrees, 2 = disagrees; any other value lets DurumMetni fall back to the send state.
    /// </summary>
    public int CevapDurum;
    public string CevapAdSoyad = "", CevapAciklama = "", CevapKaynak = "";
    public decimal? CevapKarsiBakiye;
    public DateTime? CevapTarihi;

    /// <summary>
    /// Falls back to Aciklama when the title is empty.
    /// </summary>
    public string Ad => Unvani.Length > 0 ? Unvani : Aciklama;
    public decimal MutlakBakiye => Math.Abs(Bakiye);
    /// <summary>
    /// Only "B" and "A" are recognised; any other value gives an empty text.
    /// </summary>
    public string YonMetni => BakiyeYon == "B" ? "BORÇ" : BakiyeYon == "A" ? "ALACAK" : "";

    /// <summary>
    /// A reply outranks send state, so CevapDurum 1 reads "Mutabık" even when GonderimDurum is 2.
    /// </summary>
    public string DurumMetni => CevapDurum switch
    {
        1 => "Mutabık",
        2 => "Mutabık Değil",
        _ => GonderimDurum switch { 1 => "Cevap Bekleniyor", 2 => "Gönderim Hatası", _ => "Gönderilmedi" },
    };
}

/// <summary>Mutabakat seçim kriteri.</summary>
public sealed record MutabakatKriter(
    DateTime Tarih1,
    DateTime Tarih2,
    int[] HesapTipleri,      // 120, 320
    bool SifirDahil,
    decimal MinBakiye,
    int? HesapGrupId1,
    int? HesapGrupId2,
    bool YalnizEpostali);

/// <summary>
/// Mutabakat e-postası: parametrelerde saklanan konu/metin şablonu doldurulur
/// ve HTML gövde üretilir.
/// </summary>
public static class MutabakatMail
{
    /// <summary>
    /// The {FIRMA} and {TARIH2} placeholders are filled by Doldur, like those in the body text.
    /// </summary>
    public const string VarsayilanKonu = "{FIRMA} — Cari Hesap Mutabakatı ({TARIH2})";
    public const string VarsayilanMetin =
        "Sayın {UNVAN},\n\n" +
        "Öncelikle firmamızla olan iş birliğiniz için teşekkür ederiz.\n\n" +
        "{DONEM} dönemine ait cari hesap hareketleriniz kayıtlarımızda incelenmiş " +
        "olup, {TARIH2} tarihi itibarıyla hesabınız {BAKIYE} {DOVIZ} {YON} bakiyesi vermektedir. " +
        "Ayrıntılar ekteki mutabakat mektubunda yer almaktadır.\n\n" +
        "Kayıtlarınızla karşılaştırarak aşağıdaki düğmelerden birini kullanıp mutabık " +
        "olup olmadığınızı bildirmenizi rica ederiz. Mutabık olmamanız halinde açıklama " +
        "bölümüne kendi kayıtlarınızdaki bakiyeyi yazmanız işlemlerimizi hızlandıracaktır.\n\n" +
        "İlginiz için teşekkür eder, iyi çalışmalar dileriz.";

    public static (string konu, string metin) SablonOku()
    {
        string konu = ParamServis.Metin("MutabakatKonu", "").Trim();
        // Stored text keeps line breaks as a literal backslash-n pair; this turns them back into
        // newlines, the reverse of SablonKaydet.
        string metin = ParamServis.Metin("MutabakatMetin", "").Replace("\\n", "\n").Trim();
        // An empty or whitespace-only stored value yields the built-in default.
        return (konu.Length > 0 ? konu : VarsayilanKonu, metin.Length > 0 ? metin : VarsayilanMetin);
    }

    public static void SablonKaydet(string konu, string metin)
    {
        // A subject equal to the default is stored as "", so SablonOku keeps returning the
        // constant.
        ParamServis.Kaydet("E-Posta", "MutabakatKonu",
            konu.Trim() == VarsayilanKonu ? "" : konu.Trim());
        // CRLF is normalised to LF before comparing, because the default uses LF. A non-default
        // text is then stored with its newlines escaped as backslash-n.
        string t = metin.Replace("\r\n", "\n").Trim();
        ParamServis.Kaydet("E-Posta", "MutabakatMetin",
            t == VarsayilanMetin ? "" : t.Replace("\n", "\\n"));
    }

    /// <summary>
    /// Gives dot grouping and a comma decimal separator, so 1234.5 formats as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Şablondaki yer tutucuları doldurur.</summary>
    public static string Doldur(string sablon, MutabakatBaslik b, MutabakatDetay d, MutabakatServis.FirmaBilgi f) =>
        sablon
            .Replace("{UNVAN}", d.Ad)
            .Replace("{KODU}", d.Kodu)
            .Replace("{DONEM}", $"{b.Tarih1:dd.MM.yyyy} – {b.Tarih2:dd.MM.yyyy}")
            .Replace("{TARIH1}", b.Tarih1.ToString("dd.MM.yyyy"))
            .Replace("{TARIH2}", b.Tarih2.ToString("dd.MM.yyyy"))
            .Replace("{BAKIYE}", d.MutlakBakiye.ToString("#,##0.00", Tr))
            .Replace("{YON}", d.BakiyeYon.Length > 0 ? d.YonMetni : "")
            .Replace("{DOVIZ}", d.Doviz)
            .Replace("{FIRMA}", f.Unvan);

    public static string Konu(MutabakatBaslik b, MutabakatDetay d, MutabakatServis.FirmaBilgi f) =>
        Doldur(SablonOku().konu, b, d, f);

    /// <summary>
    /// Used on every value inserted into the HTML except fixed labels and numbers.
    /// </summary>
    internal static string HtmlKodla(string s) => System.Net.WebUtility.HtmlEncode(s);

    public static string Html(MutabakatBaslik b, MutabakatDetay d, MutabakatServis.FirmaBilgi f)
    {
        // Doldur inserts values raw; encoding happens per paragraph in the next step.
        string metin = Doldur(SablonOku().metin, b, d, f);
        // Blank lines separate paragraphs, and single newlines become <br> after encoding so the
        // tag isn't escaped. For example, "A\n\nB\nC" becomes <p>A</p><p>B<br>C</p>.
        string govde = string.Concat(metin.Split("\n\n").Select(p =>
            "<p style=\"margin:0 0 14px 0\">" + HtmlKodla(p).Replace("\n", "<br>") + "</p>"));

        // Labels are literals here, so only the amount is formatted and nothing is encoded.
        string Satir(string ad, decimal v) =>
            $"<tr><td style=\"padding:6px 10px;color:#475569\">{ad}</td>" +
            $"<td style=\"padding:6px 10px;text-align:right;font-weight:600\">{v.ToString("#,##0.00", Tr)}</td></tr>";

        // An empty direction shows "0,00" with no currency. Otherwise the absolute amount,
        // currency and direction are shown, e.g. -1500 with "A" gives "1.500,00 TL ALACAK".
        string bakiye = d.BakiyeYon.Length > 0 ? $"{d.MutlakBakiye.ToString("#,##0.00", Tr)} {HtmlKodla(d.Doviz)} {d.YonMetni}" : "0,00";
        // The second argument, 1 or 2, matches the CevapDurum values for agree and disagree.
        string evet = MutabakatServis.CevapLinki(d.Token, 1), hayir = MutabakatServis.CevapLinki(d.Token, 2);

        // Address, phone and email lines appear only when non-empty. The footer reference joins
        // the header Id and the detail Id with a dash.
        return $@"<!DOCTYPE html><html><body style=""margin:0;background:#f1f5f9;font-family:Segoe UI,Arial,sans-serif;color:#0f172a"">
<table width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f1f5f9;padding:24px 0""><tr><td align=""center"">
<table width=""620"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:10px;overflow:hidden;border:1px solid #e2e8f0"">
<tr><td style=""background:#0f172a;padding:20px 28px;color:#ffffff"">
  <div style=""font-size:20px;font-weight:700"">{HtmlKodla(f.Unvan)}</div>
  <div style=""font-size:13px;opacity:.85;margin-top:4px"">Cari Hesap Mutabakatı · {b.Tarih1:dd.MM.yyyy} – {b.Tarih2:dd.MM.yyyy}</div>
</td></tr>
<tr><td style=""padding:26px 28px 6px 28px;font-size:14px;line-height:1.6"">{govde}</td></tr>
<tr><td style=""padding:0 28px"">
  <table width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""border:1px solid #e2e8f0;border-radius:8px;font-size:14px"">
    {Satir("Devir Bakiye", d.Devir)}{Satir("Dönem Borç", d.DonemBorc)}{Satir("Dönem Alacak", d.DonemAlacak)}
    <tr><td style=""padding:10px;background:#f0f9ff;font-weight:700"">{b.Tarih2:dd.MM.yyyy} itibarıyla bakiye</td>
        <td style=""padding:10px;background:#f0f9ff;text-align:right;font-weight:700;font-size:16px;color:#0369a1"">{bakiye}</td></tr>
  </table>
</td></tr>
<tr><td align=""center"" style=""padding:26px 28px"">
  <a href=""{HtmlKodla(evet)}"" style=""display:inline-block;background:#16a34a;color:#ffffff;text-decoration:none;font-weight:700;padding:13px 28px;border-radius:8px;margin:4px"">✔ Mutabıkız</a>
  <a href=""{HtmlKodla(hayir)}"" style=""display:inline-block;background:#dc2626;color:#ffffff;text-decoration:none;font-weight:700;padding:13px 28px;border-radius:8px;margin:4px"">✖ Mutabık Değiliz</a>
  <div style=""font-size:12px;color:#64748b;margin-top:10px"">Düğmeler açılan sayfada ad soyad ve açıklamanızı yazıp gönderebilirsiniz.</div>
</td></tr>
<tr><td style=""padding:16px 28px;background:#f8fafc;font-size:12px;color:#64748b;border-top:1px solid #e2e8f0"">
  {HtmlKodla(f.Unvan)}{(f.Adres.Length > 0 ? "<br>" + HtmlKodla(f.Adres) : "")}{(f.Tel.Length > 0 ? "<br>Tel: " + HtmlKodla(f.Tel) : "")}{(f.Email.Length > 0 ? " · " + HtmlKodla(f.Email) : "")}
  <br>Cari kodunuz: {HtmlKodla(d.Kodu)} · Mutabakat no: {b.Id}-{d.DetayId}
</td></tr>
</table></td></tr></table></body></html>";
    }
}
