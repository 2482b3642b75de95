/*
 * Produces a viewable HTML copy of an e-invoice and writes it to a temp file. GidenFaturaOnizle
 * handles our own invoices: it loads the invoice header and lines and the branch data, picks an
 * e-invoice or e-archive XSLT, and has UblFaturaOlustur build the UBL XML with that XSLT embedded.
 * GelenFaturaOnizle handles a received invoice: it fetches the stored XML and pulls out the
 * stylesheet embedded in it. Both paths end in Sonuc, which either runs the XSLT or falls back to
 * DuzHtml, then saves the HTML.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Efatura;

/// <summary>
/// e-Fatura / e-Arşiv görüntüsü: faturanın UBL-TR XML'i XSLT ile HTML'e dönüştürülür ve geçici
/// dosyaya yazılır. Giden faturada XSLT şubenin şablonudur (e-Arşivde yoksa resmi şablon); gelen
/// faturada XML'in içine gömülü XSLT kullanılır.
/// </summary>
public static class EfaturaGoruntuServis
{
    /// <summary>
    /// Kendi faturamızın görüntüsü. Gönderilmişse kayıtlı numara ve ETTN, değilse taslak numarayla
    /// (Taslak = true) üretilir.
    /// </summary>
    public static EfaturaGoruntuSonuc GidenFaturaOnizle(int fatId)
    {
        var k = Oturum.Kullanici!;
        // A missing invoice and an invoice with no lines both throw before anything is built, so
        // no empty XML or HTML is ever produced.
        FaturaBaslik b = FaturaServis.Getir(fatId) ?? throw new InvalidOperationException("Fatura bulunamadı.");
        FaturaServis.DetayBilgileriOku(b);
        List<FaturaKalem> satirlar = FaturaServis.Satirlar(fatId);
        if (satirlar.Count == 0) throw new InvalidOperationException("Fatura satırı bulunamadı.");
        // The invoice's own branch wins; the session user's branch is used only when the invoice
        // has no positive SubeId.
        SubeEfaturaBilgi sube = EfaturaServis.SubeBilgisi(b.SubeId > 0 ? b.SubeId : k.SubeId);

        // An invoice counts as sent only when its status is 4 or higher and it has a non-empty
        // number; otherwise the preview is marked as a draft.
        bool gonderildi = (b.EfaturaDurum ?? 0) >= 4 && b.EFatNo.Trim().Length > 0;
        string? uuid = EfaturaServis.UuidGetir(fatId);
        // An unsent invoice that already has a number keeps it; one without a number gets "TASLAK"
        // followed by its id, e.g. "TASLAK57".
        string fatno = gonderildi ? b.EFatNo.Trim() : (b.EFatNo.Trim().Length > 0 ? b.EFatNo.Trim() : "TASLAK" + fatId);
        // Without a stored ETTN a new upper-case GUID is made, so each preview of such an invoice
        // carries a different ETTN.
        uuid ??= Guid.NewGuid().ToString().ToUpperInvariant();
        // A buyer not known as an e-invoice user gets the e-archive layout, as the send would.
        bool earsiv = b.EDevletDurum == 2 || (b.EDevletDurum != 1 && b.EfaturaPkutusu.Trim().Length == 0);

        // Item1 of the lookup is the branch template text. An e-archive invoice with no branch
        // template falls back to the official e-archive template. An e-invoice with no branch
        // template gets null, which leads Sonuc to the plain HTML layout. A found template is also
        // embedded in the XML as UTF-8 base64.
        string? xslt = EfaturaSablonServis.Getir(k.FirmaId, sube.SubeId, earsiv ? "DefaultArsiv.xslt" : "Default.xslt").Item1
                       ?? (earsiv ? EfaturaSablonServis.ResmiEarsivSablonu() : null);
        string xml = UblFaturaOlustur.Uret(b, satirlar, sube, fatno, uuid, b.EfatTuru ?? 0,
            xslt != null ? Convert.ToBase64String(Encoding.UTF8.GetBytes(xslt)) : null, earsiv, b.EdevletIletimYontemi);
        return Sonuc(xml, xslt, fatno, !gonderildi);
    }

    /// <summary>Gelen e-faturanın görüntüsü (XML İzibiz'den ya da yerel kayıttan).</summary>
    public static EfaturaGoruntuSonuc GelenFaturaOnizle(string uuid)
    {
        string xml = EfaturaServis.GelenXmlGetir(uuid);
        // Received invoices are never drafts, and the ETTN names the output file.
        return Sonuc(xml, GomuluXslt(xml), uuid, false);
    }

    /// <summary>XML'in AdditionalDocumentReference eklerindeki ilk .xslt (base64).</summary>
    private static string? GomuluXslt(string xml)
    {
        try
        {
            // Elements are matched by local name only, so any namespace prefix works, and the
            // first attachment whose filename ends in .xslt (in any case) is taken.
            var ek = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "EmbeddedDocumentBinaryObject"
                && ((string?)e.Attribute("filename") ?? "").EndsWith(".xslt", StringComparison.OrdinalIgnoreCase));
            // Any parse or base64 failure falls into the catch and returns null, so a malformed
            // attachment shows the plain layout instead of an error.
            return ek == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(ek.Value.Trim()));
        }
        catch { return null; }
    }

    private static EfaturaGoruntuSonuc Sonuc(string xml, string? xslt, string ad, bool taslak)
    {
        string html = xslt != null ? Donustur(xml, xslt) : DuzHtml(xml);
        string klasor = Path.Combine(Path.GetTempPath(), "CyvoDor", "EfaturaGoruntu");
        Directory.CreateDirectory(klasor);
        // Only letters, digits and '-' survive in the file name, so "TASLAK57" becomes
        // "TASLAK57.html". Previewing the same invoice again overwrites its earlier file.
        string yol = Path.Combine(klasor, string.Concat(ad.Where(ch => char.IsLetterOrDigit(ch) || ch == '-')) + ".html");
        // UTF-8 is written without a byte-order mark.
        File.WriteAllText(yol, html, new UTF8Encoding(false));
        return new EfaturaGoruntuSonuc { DosyaYolu = yol, Html = html, Taslak = taslak };
    }

    private static string Donustur(string xml, string xslt)
    {
        var t = new XslCompiledTransform();
        // XsltSettings.Default leaves the document() function and embedded script disabled; the
        // XmlUrlResolver lets the stylesheet resolve xsl:import and xsl:include.
        using (var xr = XmlReader.Create(new StringReader(xslt), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            t.Load(xr, XsltSettings.Default, new XmlUrlResolver());
        using var sw = new StringWriter();
        // The writer uses the stylesheet's own output settings, so its xsl:output method and
        // options shape the HTML.
        using (var xr = XmlReader.Create(new StringReader(xml)))
        using (var xw = XmlWriter.Create(sw, t.OutputSettings))
            t.Transform(xr, xw);
        return sw.ToString();
    }

    /// <summary>XSLT yoksa başlık, taraflar, satırlar ve toplamlarla sade bir HTML.</summary>
    private static string DuzHtml(string xml)
    {
        XElement kok = XDocument.Parse(xml).Root!;
        // D finds the first match at any depth, while Oge looks only at direct children. Both give
        // "" or null when the element is missing, so absent fields show as blanks.
        string D(XElement? e, string ad) => e?.Descendants().FirstOrDefault(x => x.Name.LocalName == ad)?.Value ?? "";
        XElement? Oge(XElement? e, string ad) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == ad);
        string H(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>Fatura</title></head><body style=\"font-family:Segoe UI,Arial\">");
        // ID and UUID are read with Oge so that nested IDs, such as line or party IDs, are not
        // picked up.
        sb.Append($"<h2>{H(D(kok, "ProfileID"))} — {H(Oge(kok, "ID")?.Value ?? "")}</h2>");
        sb.Append($"<p>ETTN: {H(Oge(kok, "UUID")?.Value ?? "")}<br>Tarih: {H(Oge(kok, "IssueDate")?.Value ?? "")}<br>Tip: {H(Oge(kok, "InvoiceTypeCode")?.Value ?? "")}</p>");
        // D(party, "ID") takes the first ID inside the party. In XML built by UblFaturaOlustur
        // that ID is the PartyIdentification value.
        sb.Append($"<p><b>Satıcı:</b> {H(D(Oge(kok, "AccountingSupplierParty"), "Name"))} ({H(D(Oge(kok, "AccountingSupplierParty"), "ID"))})<br>");
        sb.Append($"<b>Alıcı:</b> {H(D(Oge(kok, "AccountingCustomerParty"), "Name"))} ({H(D(Oge(kok, "AccountingCustomerParty"), "ID"))})</p>");
        sb.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr><th>#</th><th>Mal / Hizmet</th><th>Miktar</th><th>Birim Fiyat</th><th>KDV %</th><th>Tutar</th></tr>");
        foreach (XElement s in kok.Elements().Where(e => e.Name.LocalName == "InvoiceLine"))
            sb.Append($"<tr><td>{H(Oge(s, "ID")?.Value ?? "")}</td><td>{H(D(Oge(s, "Item"), "Name"))}</td><td>{H(Oge(s, "InvoicedQuantity")?.Value ?? "")}</td>" +
                      $"<td>{H(D(Oge(s, "Price"), "PriceAmount"))}</td><td>{H(D(Oge(s, "TaxTotal"), "Percent"))}</td><td>{H(Oge(s, "LineExtensionAmount")?.Value ?? "")}</td></tr>");
        XElement? top = Oge(kok, "LegalMonetaryTotal");
        // The root's first TaxTotal holds the document tax amount ahead of its subtotals, so D
        // returns the overall tax.
        sb.Append($"</table><p>Mal/Hizmet Toplam: {H(D(top, "LineExtensionAmount"))}<br>Vergiler: {H(D(Oge(kok, "TaxTotal"), "TaxAmount"))}<br>");
        sb.Append($"<b>Ödenecek: {H(D(top, "PayableAmount"))} {H(Oge(kok, "DocumentCurrencyCode")?.Value ?? "")}</b></p></body></html>");
        return sb.ToString();
    }
}
