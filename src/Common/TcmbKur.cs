using System.Globalization;
using System.Net.Http;

namespace ElmeMex.Masaustu.Common;

/// <summary>
/// TCMB kur servisi.
/// </summary>
public static class TcmbKur
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Kur dosyalarının kök adresi: "TcmbKurAdres" ayarı verilmişse o, yoksa TCMB.</summary>
    private static string Adres =>
        (ElmeMex.Masaustu.Data.Ayarlar.Al("TcmbKurAdres") is { Length: > 0 } a ? a : "https://www.tcmb.gov.tr/kurlar/").TrimEnd('/') + "/";

    /// <summary>
    /// Verilen günün TCMB döviz alış/satış kurları (birim başına TL); boş liste istenen tüm dövizleri
    /// getirir. Bugün için today.xml, geçmiş gün için yyyyMM/ddMMyyyy.xml okunur; o gün yayımlanmış
    /// kur yoksa (hafta sonu, tatil) sözlük boş döner.
    /// </summary>
    public static Dictionary<string, (decimal Alis, decimal Satis)> Getir(DateTime tarih, params string[] dovizler)
    {
        string yol = tarih.Date == DateTime.Today ? "today.xml" : $"{tarih:yyyyMM}/{tarih:ddMMyyyy}.xml";
        using var cevap = Http.GetAsync(Adres + yol).GetAwaiter().GetResult();
        if (cevap.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new(StringComparer.OrdinalIgnoreCase);
        cevap.EnsureSuccessStatusCode();
        return Coz(cevap.Content.ReadAsStringAsync().GetAwaiter().GetResult(), dovizler);
    }

    /// <summary>TCMB kur XML'inden (Currency/ForexBuying/ForexSelling/Unit) sözlük çıkarır;
    /// döviz alış/satış yoksa efektif kur kullanılır, kuru olmayan döviz atlanır.</summary>
    public static Dictionary<string, (decimal Alis, decimal Satis)> Coz(string xml, params string[] dovizler)
    {
        var sonuc = new Dictionary<string, (decimal Alis, decimal Satis)>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in System.Xml.Linq.XDocument.Parse(xml).Descendants("Currency"))
        {
            string kod = ((string?)c.Attribute("CurrencyCode") ?? (string?)c.Attribute("Kod") ?? "").Trim().ToUpperInvariant();
            if (kod.Length == 0 || (dovizler.Length > 0 && !dovizler.Contains(kod, StringComparer.OrdinalIgnoreCase))) continue;
            decimal birim = Sayi((string?)c.Element("Unit") ?? "1");
            if (birim <= 0) birim = 1;
            decimal alis = Sayi((string?)c.Element("ForexBuying") ?? "");
            decimal satis = Sayi((string?)c.Element("ForexSelling") ?? "");
            if (alis <= 0) alis = Sayi((string?)c.Element("BanknoteBuying") ?? "");
            if (satis <= 0) satis = Sayi((string?)c.Element("BanknoteSelling") ?? "");
            if (alis <= 0 && satis <= 0) continue;
            sonuc[kod] = (alis / birim, satis / birim);
        }
        return sonuc;
    }

    /// <summary>
    /// Null, blank or unparseable text yields 0, indistinguishable from a real zero.
    /// </summary>
    private static decimal Sayi(string s) =>
        decimal.TryParse((s ?? "").Trim(), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var r) ? r : 0;
}
