/*
 * Builds the UBL-TR invoice XML string from an invoice header, its lines and the seller branch
 * data. Uret first fixes the profile, the type code and a document-discount ratio, then groups
 * per-line tax candidates into tax subtotals and derives the monetary totals. After that it
 * appends the header elements, optional references, signature, parties, exchange rate, discount,
 * totals and one InvoiceLine per item, in that order. Small helpers build the repeated party,
 * address, tax-subtotal and amount parts. Every amount passes through Yuvarla, and all numbers and
 * dates are written with the invariant culture.
 */
using System.Globalization;
using System.Xml.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Efatura;

/// <summary>
/// Faturanın UBL-TR 1.2 XML'ini üretir (e-Fatura: TEMELFATURA / TICARIFATURA, e-Arşiv: EARSIVFATURA).
/// Satıcı şube (SUBELER e-fatura bilgileri), alıcı faturanın unvan/VKN/adres alanlarıdır; satırlar
/// faturanın kendi kalemleridir. XSLT verilirse belgeye gömülür.
/// </summary>
public static class UblFaturaOlustur
{
    /// <summary>
    /// Inv is the root's default namespace. The cac, cbc and ext prefixes are declared on the root,
    /// so every child element serialises with those short prefixes.
    /// </summary>
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    /// <summary>
    /// The invariant culture keeps a '.' decimal separator and ISO digits whatever the machine's
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv0 = CultureInfo.InvariantCulture;

    /// <param name="eFatTuru">EFATTURU: 1 = TICARIFATURA, diğerleri TEMELFATURA (e-Arşivde yok sayılır).</param>
    /// <param name="iletimYontemi">e-Arşiv gönderim şekli: "KAĞIT" ise KAGIT, değilse ELEKTRONIK.</param>
    public static string Uret(FaturaBaslik b, List<FaturaKalem> satirlar, SubeEfaturaBilgi sube, string fatno, string uuid,
        int eFatTuru, string? xsltBase64, bool earsiv, string iletimYontemi)
    {
        // A null or empty line list throws, because an invoice without InvoiceLine elements cannot
        // be built.
        if (satirlar == null || satirlar.Count == 0) throw new InvalidOperationException("Faturada satır yok.");
        string pb = ParaBirimi(b.Doviz);
        // E-archive wins over the e-invoice type. Otherwise only eFatTuru 1 gives TICARIFATURA,
        // and every other value gives TEMELFATURA.
        string profil = earsiv ? "EARSIVFATURA" : eFatTuru == 1 ? "TICARIFATURA" : "TEMELFATURA";
        bool iade = FaturaServis.IadeFisTurleri.Contains(b.FisTurId);
        // The first matching case wins. A return slip is IADE even if it carries withholding.
        // TEVKIFAT needs a line with a TevOran that is neither blank nor "0". ISTISNA needs a
        // zero-VAT line with an exemption code, or a header KdvSizlikKodu.
        string tip = iade ? "IADE"
            : satirlar.Any(s => s.TevOran.Trim().Length > 0 && s.TevOran.Trim() != "0") ? "TEVKIFAT"
            : satirlar.Any(s => s.KdvOran == 0 && s.MuafKoduGoster.Length > 0) || b.KdvSizlikKodu.Length > 0 ? "ISTISNA"
            : "SATIS";

        // Document-level discounts lower every line's tax base in proportion to its net amount.
        decimal netToplam = satirlar.Sum(s => s.Net);
        // The three header discounts are summed and a negative total is clamped to zero.
        decimal belgeIndirim = Math.Max(0m, b.Ind1 + b.Ind2 + b.Ind3);
        // Example: line nets totalling 1000 with a 100 document discount give a ratio of 0.9. A
        // net total of zero or less keeps the ratio at 1, and a discount larger than the net gives
        // 0.
        decimal oran = netToplam > 0 ? Math.Max(0m, netToplam - belgeIndirim) / netToplam : 1m;
        // Each line offers a VAT, an ÖTV and an ÖİV candidate. VAT is always kept, so 0% exempt
        // lines still appear; the other two are kept only with a positive rate. Candidates are
        // grouped by code, name and rate, rounded per line before summing, and the first non-empty
        // exemption code and text in a group are kept. Example: two 20% VAT lines with nets 500
        // and 300 at ratio 0.9 give one group with a base of 720.
        var vergiler = satirlar
            .SelectMany(s => new[]
            {
                ("0015", "KDV", s.KdvOran, Yuvarla((s.Net * oran + s.Otv * oran + s.Oiv * oran)), Yuvarla(s.KdvTutar * oran), s.MuafKoduGoster, s.MuafAciklamaGoster),
                ("0071", "ÖTV", s.OtvOran, Yuvarla(s.Net * oran), Yuvarla(s.Otv * oran), "", ""),
                ("4080", "ÖİV", s.OivOran, Yuvarla(s.Net * oran), Yuvarla(s.Oiv * oran), "", ""),
            })
            .Where(v => v.Item1 == "0015" || v.Item3 > 0)
            .GroupBy(v => (v.Item1, v.Item2, v.Item3))
            .Select(g => (Kod: g.Key.Item1, Ad: g.Key.Item2, Oran: g.Key.Item3, Matrah: g.Sum(x => x.Item4), Tutar: g.Sum(x => x.Item5),
                MuafKod: g.Select(x => x.Item6).FirstOrDefault(x => x.Length > 0) ?? "", MuafAd: g.Select(x => x.Item7).FirstOrDefault(x => x.Length > 0) ?? ""))
            .ToList();
        // The document tax total is the sum of the already-rounded group amounts, so it matches
        // the subtotals written below.
        decimal vergiToplam = vergiler.Sum(v => v.Tutar);
        decimal satirToplam = Yuvarla(netToplam);
        // The tax-exclusive amount is net minus the document discount, without the clamp used for
        // the ratio.
        decimal haric = Yuvarla(netToplam - belgeIndirim);
        // Non-VAT and VAT groups are added separately but together give haric plus every tax
        // amount. The same figure is written as both TaxInclusiveAmount and PayableAmount.
        decimal dahil = haric + vergiler.Where(v => v.Kod != "0015").Sum(v => v.Tutar) + vergiler.Where(v => v.Kod == "0015").Sum(v => v.Tutar);
        // The allowance total is each line's gross minus net, plus the document discount.
        decimal indirimToplam = Yuvarla(satirlar.Sum(s => s.Brut - s.Net) + belgeIndirim);

        // IssueTime is taken from the clock at build time, while IssueDate comes from the invoice
        // date.
        DateTime simdi = DateTime.Now;
        // Later elements are appended with kok.Add in sequence, so moving an Add call changes the
        // element order in the output. Notlar supplies zero to three Note elements at this point.
        var kok = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc), new XAttribute(XNamespace.Xmlns + "ext", Ext),
            new XElement(Ext + "UBLExtensions", new XElement(Ext + "UBLExtension", new XElement(Ext + "ExtensionContent"))),
            new XElement(Cbc + "UBLVersionID", "2.1"),
            new XElement(Cbc + "CustomizationID", "TR1.2"),
            new XElement(Cbc + "ProfileID", profil),
            new XElement(Cbc + "ID", fatno),
            new XElement(Cbc + "CopyIndicator", "false"),
            new XElement(Cbc + "UUID", uuid),
            new XElement(Cbc + "IssueDate", b.Tarih.ToString("yyyy-MM-dd", Inv0)),
            new XElement(Cbc + "IssueTime", simdi.ToString("HH:mm:ss", Inv0)),
            new XElement(Cbc + "InvoiceTypeCode", tip),
            Notlar(b),
            new XElement(Cbc + "DocumentCurrencyCode", pb),
            new XElement(Cbc + "LineCountNumeric", satirlar.Count));

        // A BillingReference is written only for a return that names the returned invoice. Its
        // date falls back to this invoice's date when Iade1Tarihi is null.
        if (iade && b.Iade1No.Trim().Length > 0)
            kok.Add(new XElement(Cac + "BillingReference", new XElement(Cac + "InvoiceDocumentReference",
                new XElement(Cbc + "ID", b.Iade1No.Trim()),
                new XElement(Cbc + "IssueDate", (b.Iade1Tarihi ?? b.Tarih).ToString("yyyy-MM-dd", Inv0)))));
        // The e-archive sending type is read from iletimYontemi: a value starting with "KA" after
        // trim and upper-casing gives KAGIT; anything else, including null, gives ELEKTRONIK.
        if (earsiv)
            kok.Add(new XElement(Cac + "AdditionalDocumentReference",
                new XElement(Cbc + "ID", (iletimYontemi ?? "").Trim().ToUpperInvariant().StartsWith("KA") ? "KAGIT" : "ELEKTRONIK"),
                new XElement(Cbc + "IssueDate", b.Tarih.ToString("yyyy-MM-dd", Inv0)),
                new XElement(Cbc + "DocumentTypeCode", "SendingType")));
        // The XSLT attachment's filename ends in ".xslt", which is the pattern
        // EfaturaGoruntuServis.GomuluXslt looks for when reading the XML back.
        if (!string.IsNullOrEmpty(xsltBase64))
            kok.Add(new XElement(Cac + "AdditionalDocumentReference",
                new XElement(Cbc + "ID", uuid),
                new XElement(Cbc + "IssueDate", b.Tarih.ToString("yyyy-MM-dd", Inv0)),
                new XElement(Cbc + "DocumentType", "XSLT"),
                new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject",
                    new XAttribute("characterSetCode", "UTF-8"), new XAttribute("encodingCode", "Base64"),
                    new XAttribute("filename", fatno + ".xslt"), new XAttribute("mimeCode", "application/xml"), xsltBase64))));

        // The signature points to the id "#Signature_" plus the invoice number, and carries the
        // cleaned branch tax number.
        kok.Add(new XElement(Cac + "Signature",
            new XElement(Cbc + "ID", new XAttribute("schemeID", "VKN_TCKN"), Vkn.Temizle(sube.SubeVdNo)),
            new XElement(Cac + "SignatoryParty", Kimlik(sube.SubeVdNo), Adres(sube.Adres1, sube.SubeIlce, sube.SubeIl)),
            new XElement(Cac + "DigitalSignatureAttachment", new XElement(Cac + "ExternalReference", new XElement(Cbc + "URI", "#Signature_" + fatno)))));
        kok.Add(new XElement(Cac + "AccountingSupplierParty", Taraf(sube.SubeVdNo, sube.YazUnvani, sube.Adres1, sube.SubeIlce, sube.SubeIl,
            sube.SubeVd, sube.SubeTel, sube.Email, sube.Web)));
        // The buyer's two address lines are joined with a space. District and city are passed
        // empty, so Adres writes "-" for both.
        kok.Add(new XElement(Cac + "AccountingCustomerParty", Taraf(b.VdNo, b.Unvani, (b.Adres1 + " " + b.Adres2).Trim(), "", "",
            b.Vd, b.Telefon, b.Email, "")));

        // An exchange rate is written only for a non-TRY currency with a positive rate, using up
        // to six decimals.
        if (pb != "TRY" && b.Kur > 0)
            kok.Add(new XElement(Cac + "PricingExchangeRate",
                new XElement(Cbc + "SourceCurrencyCode", pb), new XElement(Cbc + "TargetCurrencyCode", "TRY"),
                new XElement(Cbc + "CalculationRate", b.Kur.ToString("0.######", Inv0))));
        // A document-level AllowanceCharge appears only when the clamped discount is positive.
        if (belgeIndirim > 0)
            kok.Add(new XElement(Cac + "AllowanceCharge", new XElement(Cbc + "ChargeIndicator", "false"),
                new XElement(Cbc + "Amount", Tutar(belgeIndirim, pb))));

        kok.Add(new XElement(Cac + "TaxTotal",
            new XElement(Cbc + "TaxAmount", Tutar(vergiToplam, pb)),
            vergiler.Select(v => AltToplam(v.Matrah, v.Tutar, v.Oran, v.Kod, v.Ad, v.MuafKod, v.MuafAd, pb))));
        // PayableAmount reuses the tax-inclusive figure, so rounding or allowances cannot make the
        // two differ.
        kok.Add(new XElement(Cac + "LegalMonetaryTotal",
            new XElement(Cbc + "LineExtensionAmount", Tutar(satirToplam, pb)),
            new XElement(Cbc + "TaxExclusiveAmount", Tutar(haric, pb)),
            new XElement(Cbc + "TaxInclusiveAmount", Tutar(dahil, pb)),
            new XElement(Cbc + "AllowanceTotalAmount", Tutar(indirimToplam, pb)),
            new XElement(Cbc + "PayableAmount", Tutar(dahil, pb))));

        // Line IDs run from 1 in list order and ignore any id stored on the line.
        int no = 0;
        foreach (FaturaKalem s in satirlar)
        {
            no++;
            // A line allowance is written only for a positive gross-minus-net, with the gross as
            // its BaseAmount. Null children are skipped by LINQ to XML, so optional elements
            // simply vanish. Line taxes use the line's own VAT base and amounts, not the document
            // ratio, and PriceAmount keeps up to eight decimals.
            decimal satirIndirim = Yuvarla(s.Brut - s.Net);
            var satir = new XElement(Cac + "InvoiceLine",
                new XElement(Cbc + "ID", no),
                s.Aciklama.Trim().Length > 0 ? new XElement(Cbc + "Note", s.Aciklama.Trim()) : null,
                new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", BirimKodu(s.Birim)), s.Adet.ToString("0.######", Inv0)),
                new XElement(Cbc + "LineExtensionAmount", Tutar(Yuvarla(s.Net), pb)),
                satirIndirim > 0 ? new XElement(Cac + "AllowanceCharge",
                    new XElement(Cbc + "ChargeIndicator", "false"),
                    new XElement(Cbc + "Amount", Tutar(satirIndirim, pb)),
                    new XElement(Cbc + "BaseAmount", Tutar(Yuvarla(s.Brut), pb))) : null,
                new XElement(Cac + "TaxTotal",
                    new XElement(Cbc + "TaxAmount", Tutar(Yuvarla(s.KdvTutar + s.Otv + s.Oiv), pb)),
                    AltToplam(Yuvarla(s.KdvMatrah), Yuvarla(s.KdvTutar), s.KdvOran, "0015", "KDV", s.MuafKoduGoster, s.MuafAciklamaGoster, pb),
                    s.OtvOran > 0 ? AltToplam(Yuvarla(s.Net), Yuvarla(s.Otv), s.OtvOran, "0071", "ÖTV", "", "", pb) : null,
                    s.OivOran > 0 ? AltToplam(Yuvarla(s.Net), Yuvarla(s.Oiv), s.OivOran, "4080", "ÖİV", "", "", pb) : null),
                new XElement(Cac + "Item",
                    new XElement(Cbc + "Name", s.Adi.Trim()),
                    s.Kodu.Trim().Length > 0 ? new XElement(Cac + "SellersItemIdentification", new XElement(Cbc + "ID", s.Kodu.Trim())) : null),
                new XElement(Cac + "Price", new XElement(Cbc + "PriceAmount", Tutar(s.BFiyat, pb, "0.########"))));
            kok.Add(satir);
        }

        var belge = new XDocument(new XDeclaration("1.0", "UTF-8", null), kok);
        // The declaration is prepended by hand, because converting an element or document to a
        // string leaves it out. The body is indented.
        return belge.Declaration + Environment.NewLine + belge.Root!.ToString(SaveOptions.None);
    }

    private static IEnumerable<XElement> Notlar(FaturaBaslik b)
    {
        // Notes come from the e-invoice note, the description and the slip description, in that
        // order, and blank ones are skipped.
        foreach (string n in new[] { b.EFaturaAciklama, b.Aciklama, b.FisAciklama })
            if (!string.IsNullOrWhiteSpace(n)) yield return new XElement(Cbc + "Note", n.Trim());
    }

    /// <summary>
    /// An exemption code and reason are emitted only for VAT (code 0015) at a zero rate and only
    /// when non-empty. Percent is written with up to two decimals.
    /// </summary>
    private static XElement AltToplam(decimal matrah, decimal tutar, decimal oran, string kod, string ad, string muafKod, string muafAd, string pb) =>
        new(Cac + "TaxSubtotal",
            new XElement(Cbc + "TaxableAmount", Tutar(matrah, pb)),
            new XElement(Cbc + "TaxAmount", Tutar(tutar, pb)),
            new XElement(Cbc + "Percent", oran.ToString("0.##", Inv0)),
            new XElement(Cac + "TaxCategory",
                kod == "0015" && oran == 0 && muafKod.Length > 0 ? new XElement(Cbc + "TaxExemptionReasonCode", muafKod) : null,
                kod == "0015" && oran == 0 && muafAd.Length > 0 ? new XElement(Cbc + "TaxExemptionReason", muafAd) : null,
                new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", ad), new XElement(Cbc + "TaxTypeCode", kod))));

    /// <summary>Satıcı / alıcı tarafı: VKN (10 hane) ya da TCKN (11 hane, kişi adı soyadıyla).</summary>
    private static XElement Taraf(string vknHam, string unvan, string adres, string ilce, string il, string vd, string tel, string eposta, string web)
    {
        // A cleaned 11-digit number is treated as a person: it gets no PartyName, gets a Person
        // element instead, and gets the TCKN scheme in Kimlik.
        string vkn = Vkn.Temizle(vknHam);
        unvan = (unvan ?? "").Trim();
        // Contact is added only when a phone or an e-mail is present, and each of the two is
        // written only if non-empty.
        var p = new XElement(Cac + "Party",
            web.Trim().Length > 0 ? new XElement(Cbc + "WebsiteURI", web.Trim()) : null,
            Kimlik(vkn),
            vkn.Length == 11 ? null : new XElement(Cac + "PartyName", new XElement(Cbc + "Name", unvan)),
            Adres(adres, ilce, il),
            new XElement(Cac + "PartyTaxScheme", new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", (vd ?? "").Trim()))),
            (tel ?? "").Trim().Length > 0 || (eposta ?? "").Trim().Length > 0
                ? new XElement(Cac + "Contact",
                    (tel ?? "").Trim().Length > 0 ? new XElement(Cbc + "Telephone", tel.Trim()) : null,
                    (eposta ?? "").Trim().Length > 0 ? new XElement(Cbc + "ElectronicMail", eposta.Trim()) : null)
                : null);
        // Example: "A B C" splits at the last space into first name "A B" and family name "C". A
        // single word becomes the first name, with "-" as the family name.
        if (vkn.Length == 11)
        {
            // A person: the last word is the family name, the rest the first name(s).
            int i = unvan.LastIndexOf(' ');
            p.Add(new XElement(Cac + "Person",
                new XElement(Cbc + "FirstName", i > 0 ? unvan[..i] : unvan),
                new XElement(Cbc + "FamilyName", i > 0 ? unvan[(i + 1)..] : "-")));
        }
        return p;
    }

    private static XElement Kimlik(string vknHam)
    {
        string vkn = Vkn.Temizle(vknHam);
        // The scheme is chosen by digit count after cleaning: 11 gives TCKN, and any other length
        // gives VKN.
        return new XElement(Cac + "PartyIdentification",
            new XElement(Cbc + "ID", new XAttribute("schemeID", vkn.Length == 11 ? "TCKN" : "VKN"), vkn.Length > 0 ? vkn : "11111111111"));
    }

    /// <summary>
    /// An empty district or city is written as "-", and the country is always written as "Türkiye".
    /// </summary>
    private static XElement Adres(string adres, string ilce, string il) =>
        new(Cac + "PostalAddress",
            new XElement(Cbc + "StreetName", (adres ?? "").Trim()),
            new XElement(Cbc + "CitySubdivisionName", (ilce ?? "").Trim().Length > 0 ? ilce.Trim() : "-"),
            new XElement(Cbc + "CityName", (il ?? "").Trim().Length > 0 ? il.Trim() : "-"),
            new XElement(Cac + "Country", new XElement(Cbc + "Name", "Türkiye")));

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default banker's rounding would give 2.34.
    /// </summary>
    private static decimal Yuvarla(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    /// <summary>Tutar elemanının içeriği: currencyID özniteliği ve değer.</summary>
    private static object[] Tutar(decimal d, string pb, string bicim = "0.00") =>
        new object[] { new XAttribute("currencyID", pb), d.ToString(bicim, Inv0) };

    /// <summary>UBL birim kodu (UN/ECE Rec 20): ADET → C62, KG → KGM …</summary>
    private static string BirimKodu(string birim) => (birim ?? "").Trim().ToUpperInvariant() switch
    {
        "KG" => "KGM", "GR" or "G" or "GRAM" => "GRM", "LT" or "L" or "LİTRE" or "LITRE" => "LTR", "ML" => "MLT",
        "M" or "METRE" or "MT" => "MTR", "M2" => "MTK", "M3" => "MTQ", "TON" => "TNE", "SAAT" => "HUR", "GÜN" or "GUN" => "DAY",
        "KOLİ" or "KOLI" or "KUTU" => "BX", "PAKET" or "PK" => "PA", "SET" => "SET", "ÇİFT" or "CIFT" => "PR",
        _ => "C62",
    };

    /// <summary>
    /// A currency that DovizIso recognises as TL, or the code "TRY" or "TRL", becomes "TRY". Other
    /// codes are mapped through DovizIso.Iso, and an unmapped code is used upper-cased as written.
    /// </summary>
    private static string ParaBirimi(string doviz)
    {
        if (DovizIsoYok(doviz)) return "TRY";
        string iso = DovizIso.Iso(doviz);
        return iso.Length > 0 ? iso : doviz.Trim().ToUpperInvariant();
    }

    private static bool DovizIsoYok(string doviz) => DovizIso.TlMi(doviz) || doviz.Trim().ToUpperInvariant() is "TRY" or "TRL";
}
