/*
 * Wraps SOAP calls to a remote e-invoice and e-archive service behind synchronous static methods.
 * Most public methods build a request element with the shared header from ReqHeader and pass it to
 * Cagir. Cagir wraps it in a SOAP envelope, posts it over one shared HttpClient, writes the
 * request and response to temp log files and returns the first Body child. HataVarsaFirlat then
 * turns an ERROR_TYPE child into an IzibizHata. Login must run first to get the session id that
 * every other call puts in its header. The streaming and bulk user-list methods post the envelope
 * themselves, spool the base64 ZIP in CONTENT to a temp file and scan its USER records one at a
 * time.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace ElmeMex.Masaustu.Efatura;

/// <summary>
/// İzibiz e-Fatura/e-Arşiv SOAP servisleriyle iletişim: oturum açma/kapama,
/// GİB kullanıcı listesi sorgusu, fatura gönderimi, durum sorgusu ve
/// gelen faturaların alınması.
/// </summary>
public static class IzibizClient
{
    /// <summary>
    /// Both values go into every request header, through ReqHeader, as APPLICATION_NAME and
    /// CHANNEL_NAME.
    /// </summary>
    private const string App     = "CYVODOR";
    private const string Channel = "CYVODOR";

    /// <summary>
    /// Request root elements use one of these namespaces, while their children are created without
    /// a namespace. Responses are read by local name only, so their namespaces don't matter.
    /// </summary>
    private static readonly XNamespace WsdlNs    = "http://schemas.i2i.com/ei/wsdl";
    private static readonly XNamespace ArchiveNs = "http://schemas.i2i.com/ei/wsdl/archive";

    /// <summary>
    /// One client is shared by every call in this class, so the 45-second timeout applies to all of
    /// them.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    // --- GİB KULLANICI SORGUSU (PK listesinde var mı?) ---

    public static string Login(string autWsdl, string kullanici, string parola)
    {
        // The header carries "-1" as the session id, because no session exists before login.
        var req = new XElement(WsdlNs + "LoginRequest",
            ReqHeader("-1"),
            new XElement("USER_NAME", kullanici),
            new XElement("PASSWORD", parola));
        var resp = Cagir(autWsdl, req);
        HataVarsaFirlat(resp, "İzibiz login");
        // A response with no error but also no SESSION_ID still throws, so callers never get null.
        return Metin(resp, "SESSION_ID") ?? throw new IzibizHata("İzibiz login: SESSION_ID alınamadı.");
    }

    /// <summary>
    /// Any failure is swallowed, so calling this while handling another error cannot replace that
    /// error.
    /// </summary>
    public static void Logout(string autWsdl, string sessionId)
    {
        try
        {
            var req = new XElement(WsdlNs + "LogoutRequest", ReqHeader(sessionId));
            Cagir(autWsdl, req);
        }
        catch
        {
            // Token zaten geçersiz/sona ermiş olabilir; sessizce geç.
        }
    }

    /// <summary>
    /// Three response shapes are handled in order. An ERROR_TYPE child gives not-found instead of
    /// throwing. USER_LIST elements anywhere in the body give the first one not marked DELETED=Y.
    /// Otherwise a base64 ZIP in CONTENT is decoded in memory and its first entry is searched as
    /// text.
    /// </summary>
    public static GibKullanici GetGibUserList(string autWsdl, string sessionId, string vkn)
    {
        var req = new XElement(WsdlNs + "GetGibUserListRequest",
            ReqHeader(sessionId),
            new XElement("DOCUMENT_TYPE", "INVOICE"),
            new XElement("ALIAS_TYPE", "PK"));
        var resp = Cagir(autWsdl, req);
        // Element checks only the direct children of the Body element.
        if (Element(resp, "ERROR_TYPE") != null)
            return new GibKullanici(false, null);

        if (Element(resp, "USER_LIST") != null)
        {
            // Descendants searches at any depth. A record with no DELETED element counts as not
            // deleted.
            var user = resp.Descendants()
                .Where(e => e.Name.LocalName == "USER_LIST")
                .ToList()
                .FirstOrDefault(u => (Metin(u, "DELETED") ?? "") != "Y");
            return user == null ? new GibKullanici(false, null)
                                : new GibKullanici(true, Metin(user, "ALIAS"));
        }

        // <CONTENT> bloğu: base64 kodlu ZIP
        var content = Metin(resp, "CONTENT");
        if (string.IsNullOrEmpty(content))
            return new GibKullanici(false, null);

        // Any failure in base64 decoding, opening the archive or reading the entry is reported as
        // not found, not thrown.
        try
        {
            // The whole list is held in memory, first as bytes and then as text.
            // GetGibUserListStreaming avoids this by spooling the list to disk.
            using var ms = new MemoryStream(Convert.FromBase64String(content));
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault();
            if (entry == null)
                return new GibKullanici(false, null);
            using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
            return AraGibVerisi(sr.ReadToEnd(), vkn);
        }
        catch
        {
            return new GibKullanici(false, null);
        }
    }

    private static GibKullanici AraGibVerisi(string veri, string vkn)
    {
        // This is a plain ordinal string search, so the identifier must appear exactly as
        // <IDENTIFIER>vkn</IDENTIFIER>, with no whitespace or namespace prefix.
        var idIdx = veri.IndexOf("<IDENTIFIER>" + vkn + "</IDENTIFIER>", StringComparison.Ordinal);
        if (idIdx == -1)
            return new GibKullanici(false, null);

        // ALIAS, IDENTIFIER'ı çevreleyen <USER> bloğunun içinde aranır.
        var start = veri.LastIndexOf("<USER>", idIdx, StringComparison.Ordinal);
        var end = veri.IndexOf("</USER>", idIdx, StringComparison.Ordinal);
        if (start == -1 || end == -1)
        {
            // With no enclosing USER block, up to 500 characters from the identifier are searched,
            // clipped at the end of the text. If the match starts 100 characters before the end,
            // only 100 are taken. The result says found even when no alias turns up.
            var fallbackLen = Math.Min(500, veri.Length - idIdx);
            return new GibKullanici(true, AliasCek(veri.Substring(idIdx, fallbackLen)));
        }
        // Adding the tag length to end keeps the closing </USER> inside the slice.
        return new GibKullanici(true, AliasCek(veri[start..(end + "</USER>".Length)]));
    }

    private static string? AliasCek(string parca)
    {
        // Only the first <ALIAS> in the fragment is used. If either tag is missing, the result is
        // null.
        var a = parca.IndexOf("<ALIAS>", StringComparison.Ordinal);
        if (a == -1)
            return null;
        var aEnd = parca.IndexOf("</ALIAS>", a, StringComparison.Ordinal);
        if (aEnd == -1)
            return null;
        // For example, "<ALIAS> x </ALIAS>" gives "x".
        return parca[(a + "<ALIAS>".Length)..aEnd].Trim();
    }

    /// <summary>
    /// Kullanıcı listesini akış olarak okur: yanıttaki CONTENT geçici dosyaya
    /// yazılır, içindeki USER kayıtları tek tek taranır ve aranan VKN bulununca
    /// erken dönülür.
    /// </summary>
    public static GibMukellefDetay GetGibUserListStreaming(string autWsdl, string sessionId, string vkn)
    {
        // The request matches GetGibUserList, but the envelope is built here instead of through
        // Cagir, so the response can be read as a stream. No log files are written for this call.
        var req = new XElement(WsdlNs + "GetGibUserListRequest",
            ReqHeader(sessionId),
            new XElement("DOCUMENT_TYPE", "INVOICE"),
            new XElement("ALIAS_TYPE", "PK"));
        XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        var env = new XElement(soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", "http://schemas.xmlsoap.org/soap/envelope/"),
            new XElement(soapNs + "Body", req));
        var istekGovde = env.ToString(SaveOptions.DisableFormatting);

        string? zipYolu = null;
        try
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Post, Endpoint(autWsdl))
            {
                Content = new StringContent(istekGovde, Encoding.UTF8, "text/xml"),
            };
            // The empty quoted SOAPAction is the same value Cagir sends.
            httpReq.Content.Headers.Add("SOAPAction", "\"\"");

            // ResponseHeadersRead returns once the headers arrive, and the XmlReader below then
            // reads the body as it comes in. The status code is not examined; a body that is not
            // XML fails in the reader and is wrapped below.
            using var resp = Http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            using var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
            using var soap = XmlReader.Create(stream, settings);

            // Elements are visited in document order. The first ERROR_TYPE, matching USER_LIST or
            // CONTENT decides the result.
            while (soap.Read())
            {
                if (soap.NodeType != XmlNodeType.Element)
                    continue;

                if (soap.LocalName == "ERROR_TYPE")
                {
                    // ReadSubtree limits the reads to the error element. The first Read positions
                    // on that element, so AltEleman searches its descendants.
                    using var errSub = soap.ReadSubtree();
                    errSub.Read();
                    var errMsg = AltEleman(errSub, "ERROR_SHORT_DES") ?? "bilinmeyen hata";
                    throw new IzibizHata($"GetGibUserList hatası: {errMsg}");
                }

                if (soap.LocalName == "USER_LIST")
                {
                    using var sub = soap.ReadSubtree();
                    sub.Read(); // subtree'nin başına konumlan
                    // UserOku consumes the USER_LIST element. A record that doesn't match or is
                    // deleted is skipped, and the scan goes on.
                    var (v, d) = UserOku(sub);
                    if (v == vkn && d.Bulundu)
                        return d;
                }
                else if (soap.LocalName == "CONTENT")
                {
                    // The path is stored before anything is written, so the finally block deletes
                    // the file even if writing or scanning fails.
                    zipYolu = Path.GetTempFileName();
                    using (var fs = File.Create(zipYolu))
                    {
                        var buf = new byte[16384];
                        int n;
                        // Decoding runs in 16 KB chunks until 0 is returned at the element end, so
                        // the ZIP is never held whole in memory.
                        while ((n = soap.ReadElementContentAsBase64(buf, 0, buf.Length)) > 0)
                            fs.Write(buf, 0, n);
                    }
                    return AraGibVerisiStreaming(zipYolu, vkn);
                }
            }

            // This is reached when the response has no error, no matching USER_LIST and no
            // CONTENT.
            return new GibMukellefDetay(false);
        }
        catch (IzibizHata)
        {
            // Service errors pass through unchanged. Any other exception (network, XML, ZIP or IO)
            // is rewrapped with only its message.
            throw;
        }
        catch (Exception ex)
        {
            throw new IzibizHata($"GetGibUserListStreaming hatası: {ex.Message}");
        }
        finally
        {
            if (zipYolu != null)
            {
                // A failed delete is ignored.
                try { File.Delete(zipYolu); } catch { }
            }
        }
    }

    /// <summary>
    /// Verilen belge tipinin PK listesini indirir (<paramref name="sonTarih"/>
    /// verilirse REGISTER_TIME_START ile süzülmüş olarak) ve geçerli her kaydı
    /// <paramref name="satirBulundu"/> ile bildirir.
    /// </summary>
    public static void GetGibUserListToplu(
        string autWsdl, string sessionId, DateTime? sonTarih,
        string belgeTipi,
        Action<GibMukellefDetay> satirBulundu,
        Action<int>? ilerlemeBildir = null)
    {
        // When sonTarih is null the conditional yields null, which XElement skips, so
        // REGISTER_TIME_START is sent only for a date. The date is written without a time zone.
        var req = new XElement(WsdlNs + "GetGibUserListRequest",
            ReqHeader(sessionId),
            new XElement("DOCUMENT_TYPE", belgeTipi),
            new XElement("ALIAS_TYPE", "PK"),
            sonTarih.HasValue
                ? new XElement("REGISTER_TIME_START", sonTarih.Value.ToString("yyyy-MM-ddTHH:mm:ss"))
                : null);
        XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        var env = new XElement(soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", "http://schemas.xmlsoap.org/soap/envelope/"),
            new XElement(soapNs + "Body", req));
        var istekGovde = env.ToString(SaveOptions.DisableFormatting);

        string? zipYolu = null;
        try
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Post, Endpoint(autWsdl))
            {
                Content = new StringContent(istekGovde, Encoding.UTF8, "text/xml"),
            };
            httpReq.Content.Headers.Add("SOAPAction", "\"\"");

            // The response is read the same way as in GetGibUserListStreaming.
            using var resp = Http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            using var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
            using var soap = XmlReader.Create(stream, settings);

            while (soap.Read())
            {
                if (soap.NodeType != XmlNodeType.Element)
                    continue;

                if (soap.LocalName == "ERROR_TYPE")
                {
                    using var errSub = soap.ReadSubtree();
                    errSub.Read();
                    var errMsg = AltEleman(errSub, "ERROR_SHORT_DES") ?? "bilinmeyen hata";
                    throw new IzibizHata($"GetGibUserList hatası: {errMsg}");
                }

                // USER_LIST elements are not examined here. Only a CONTENT block produces rows, so
                // a response without one reports nothing and returns normally.
                if (soap.LocalName == "CONTENT")
                {
                    zipYolu = Path.GetTempFileName();
                    using (var fs = File.Create(zipYolu))
                    {
                        var buf = new byte[16384];
                        int n;
                        while ((n = soap.ReadElementContentAsBase64(buf, 0, buf.Length)) > 0)
                            fs.Write(buf, 0, n);
                    }
                    // The copy is made before scanning, so it is kept even if the scan later
                    // fails.
                    ZipOrnegiSakla(zipYolu, belgeTipi);
                    // satirBulundu runs while the temp file is open; the finally block deletes the
                    // file only after the scan ends.
                    TumListeyiTara(zipYolu, sonTarih, satirBulundu, ilerlemeBildir);
                    return;
                }
            }
        }
        catch (IzibizHata)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new IzibizHata($"GetGibUserListToplu hatası: {ex.Message}");
        }
        finally
        {
            if (zipYolu != null)
            {
                try { File.Delete(zipYolu); } catch { }
            }
        }
    }

    /// <summary>
    /// Only the first ZIP entry is read. The result is the first non-deleted record whose
    /// IDENTIFIER equals vkn ordinally.
    /// </summary>
    private static GibMukellefDetay AraGibVerisiStreaming(string zipYolu, string vkn)
    {
        using var zip = ZipFile.OpenRead(zipYolu);
        var entry = zip.Entries.FirstOrDefault();
        if (entry == null)
            return new GibMukellefDetay(false);
        using var stream = entry.Open();
        var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
        using var xml = XmlReader.Create(stream, settings);

        // ReadToFollowing matches elements whose qualified name is exactly USER. After the subtree
        // is consumed, the outer reader sits at that record's end tag, so a USER nested inside a
        // wrapper is not visited again as a separate record.
        while (xml.ReadToFollowing("USER"))
        {
            using var sub = xml.ReadSubtree();
            // This Read moves the subtree reader onto the USER element, so XNode.ReadFrom can load
            // it.
            sub.Read();
            var (userVkn, detay) = UserOku(sub);
            if (userVkn == vkn && detay.Bulundu)
                return detay;
        }

        return new GibMukellefDetay(false);
    }

    /// <summary>
    /// ZIP'teki ilk dosyanın USER bloklarını tek tek okur; silinmiş kayıtlar ve
    /// <paramref name="sonTarih"/> verilmişse kayıt tarihi ondan önce olan ya da
    /// tarihsiz kayıtlar atlanır. Her 5000 kayıtta ve sonda ilerleme bildirilir.
    /// </summary>
    private static void TumListeyiTara(
        string zipYolu, DateTime? sonTarih,
        Action<GibMukellefDetay> satirBulundu,
        Action<int>? ilerlemeBildir)
    {
        using var zip = ZipFile.OpenRead(zipYolu);
        var entry = zip.Entries.FirstOrDefault();
        if (entry == null)
            return;
        using var stream = entry.Open();
        var settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
        using var xml = XmlReader.Create(stream, settings);
        // The counter includes deleted and date-filtered records, so progress counts records read,
        // not rows reported.
        int siradaki = 0;

        while (xml.ReadToFollowing("USER"))
        {
            siradaki++;
            // With 12,000 records the callback gets 5000 and 10000 here, then 12000 from the final
            // call. With exactly 10,000 records, 10000 is reported twice.
            if (ilerlemeBildir != null && siradaki % 5000 == 0)
                ilerlemeBildir(siradaki);

            using var sub = xml.ReadSubtree();
            sub.Read();
            var (vkn, detay) = UserOku(sub);
            if (vkn == null || !detay.Bulundu)
                continue;
            // The check repeats the server-side REGISTER_TIME_START filter on the client and
            // includes the time of day. With sonTarih at 10:00, a record at 09:59 on the same day
            // is skipped.
            if (sonTarih.HasValue && (detay.KayitTarihi == null || detay.KayitTarihi.Value < sonTarih.Value))
                continue;
            satirBulundu(detay);
        }

        ilerlemeBildir?.Invoke(siradaki);
    }

    /// <summary>
    /// Bulundu is only the negation of DELETED=Y and is true even when IDENTIFIER is missing. That
    /// is why callers also check the returned vkn.
    /// </summary>
    private static (string? Vkn, GibMukellefDetay Detay) UserOku(XmlReader kullanici)
    {
        // The reader must be on an element; ReadFrom loads it and moves past it.
        var el = (XElement)XNode.ReadFrom(kullanici);
        // Kayıt bir USER sarıcısı içinde gelebilir; IDENTIFIER yoksa iç USER'a inilir.
        if (el.Element("IDENTIFIER") == null)
        {
            // The code descends one level only. A wrapper whose inner USER also lacks IDENTIFIER
            // gives a null vkn.
            if (el.Element("USER") is { } inner)
                el = inner;
        }
        // Unlike the Element helper below, these lookups match only names with no namespace.
        var vkn = el.Element("IDENTIFIER")?.Value;
        var alias = el.Element("ALIAS")?.Value;
        var title = el.Element("TITLE")?.Value;
        var type = el.Element("TYPE")?.Value;
        var deleted = el.Element("DELETED")?.Value;
        // A missing or unparsable REGISTER_TIME gives null, and TumListeyiTara treats such records
        // as too old when filtering by date.
        var kayitTarihi = DateTime.TryParse(el.Element("REGISTER_TIME")?.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
            ? t
            : (DateTime?)null;
        // DELETED is compared case-sensitively, so only "Y" marks a record deleted.
        var silindi = deleted == "Y";
        return (vkn, new GibMukellefDetay(
            !silindi,
            vkn,
            alias,
            title,
            type?.ToLowerInvariant(),
            kayitTarihi));
    }

    /// <summary>
    /// XmlReader alt ağacında verilen adlı ilk elemanın metnini döner.
    /// </summary>
    private static string? AltEleman(XmlReader alt, string localName)
    {
        // The search reads forward from the current position and consumes the reader. It returns
        // null if the subtree ends first.
        while (alt.Read())
        {
            if (alt.NodeType == XmlNodeType.Element && alt.LocalName == localName)
                return alt.ReadElementContentAsString();
        }
        return null;
    }

    /// <summary>
    /// The result is an in-memory ZIP with one entry named fatno.xml, written as UTF-8 without a
    /// BOM and returned as base64.
    /// </summary>
    private static string ZipliIcerik(string fatno, string xml)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposing is what writes the
        // ZIP directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry(fatno + ".xml", CompressionLevel.Optimal);
            using (var es = entry.Open())
            using (var sw = new StreamWriter(es, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                sw.Write(xml);
            }
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Fatura XML'ini ZIP'leyip base64 olarak e-Fatura servisine gönderir.
    /// </summary>
    public static EfaturaGonderSonuc SendInvoice(
        string efWsdl, string sessionId, string xml, string fatno,
        string senderVkn, string senderAlias, string receiverVkn, string receiverAlias)
    {
        var content = ZipliIcerik(fatno, xml);
        // COMPRESSED is "Y" because the content is a ZIP.
        var req = new XElement(WsdlNs + "SendInvoiceRequest",
            ReqHeader(sessionId, "Y"),
            new XElement("SENDER", new XAttribute("vkn", senderVkn), new XAttribute("alias", senderAlias)),
            new XElement("RECEIVER", new XAttribute("vkn", receiverVkn), new XAttribute("alias", receiverAlias)),
            new XElement("INVOICE", new XElement("CONTENT", content)));

        var resp = Cagir(efWsdl, req);
        HataVarsaFirlat(resp, "SendInvoice");
        // Each field falls back to a second element name and is null when neither is present.
        return new EfaturaGonderSonuc(
            Metin(resp, "INTL_TXN_ID") ?? Metin(resp, "INT_TXN_ID"),
            Metin(resp, "RETURN_CODE") ?? Metin(resp, "INVOICE_ID"));
    }

    /// <summary>
    /// Faturayı EARSIV_FLAG=Y ile e-Arşiv servisine tek belge olarak gönderir.
    /// </summary>
    public static EfaturaGonderSonuc WriteToArchive(string earWsdl, string sessionId, string xml, string fatno)
    {
        var content = ZipliIcerik(fatno, xml);
        // This request uses the archive namespace and sends the same zipped base64 content as
        // SendInvoice.
        var req = new XElement(ArchiveNs + "ArchiveInvoiceExtendedRequest",
            ReqHeader(sessionId, "Y"),
            new XElement("ArchiveInvoiceExtendedContent",
                new XElement("INVOICE_PROPERTIES",
                    new XElement("EARSIV_FLAG", "Y"),
                    new XElement("EARSIV_PROPERTIES",
                        new XElement("EARSIV_TYPE", "NORMAL"),
                        new XElement("EARSIV_EMAIL_FLAG", "N"),
                        new XElement("SUB_STATUS", "NEW")),
                    new XElement("INVOICE_CONTENT", content))));

        var resp = Cagir(earWsdl, req);
        HataVarsaFirlat(resp, "WriteToArchiveExtended");
        return new EfaturaGonderSonuc(
            Metin(resp, "INTL_TXN_ID") ?? Metin(resp, "INT_TXN_ID"),
            Metin(resp, "INVOICE_ID") ?? Metin(resp, "WEB_KEY"));
    }

    public static EfaturaDurum? GetInvoiceStatus(string efWsdl, string sessionId, string uuid)
    {
        var req = new XElement(WsdlNs + "GetInvoiceStatusAllRequest",
            ReqHeader(sessionId),
            new XElement("UUID", uuid));
        var resp = Cagir(efWsdl, req);
        HataVarsaFirlat(resp, "GetInvoiceStatusAll");

        // The status element can be at any depth. With no such element the result is null. A
        // missing or non-integer GIB_STATUS_CODE becomes 0, and a missing STATUS becomes an empty
        // string.
        var durum = resp.Descendants().FirstOrDefault(e => e.Name.LocalName == "INVOICE_STATUS");
        if (durum == null)
            return null;

        return new EfaturaDurum
        {
            GibStatusCode = int.TryParse(Metin(durum, "GIB_STATUS_CODE"), out var c) ? c : 0,
            Status = Metin(durum, "STATUS") ?? ""
        };
    }

    public static EfaturaDurum? GetArchiveStatus(string earWsdl, string sessionId, string uuid)
    {
        var req = new XElement(ArchiveNs + "GetEArchiveInvoiceStatusRequest",
            ReqHeader(sessionId),
            new XElement("UUID", uuid));
        var resp = Cagir(earWsdl, req);
        HataVarsaFirlat(resp, "GetEArchiveInvoiceStatus");

        // Either element name is accepted; whichever comes first in document order is used.
        var durum = resp.Descendants().FirstOrDefault(e => e.Name.LocalName is "INVOICE" or "INVOICE_STATUS");
        if (durum == null)
            return null;

        return new EfaturaDurum
        {
            GibStatusCode = int.TryParse(Metin(durum, "GIB_STATUS_CODE"), out var c) ? c : 0,
            Status = Metin(durum, "STATUS") ?? ""
        };
    }

    /// <summary>
    /// Verilen tarih aralığında gelen (DIRECTION=IN) faturaların özet listesi.
    /// </summary>
    public static List<GelenFaturaOzet> GetIncomingInvoices(string efWsdl, string sessionId, string t1, string t2)
    {
        // t1 and t2 are sent as given, so callers must supply the format the service expects.
        var req = new XElement(WsdlNs + "GetInvoiceRequest",
            ReqHeader(sessionId),
            new XElement("INVOICE_SEARCH_KEY",
                new XElement("START_DATE", t1),
                new XElement("END_DATE", t2),
                new XElement("READ_INCLUDED", "true"),
                new XElement("DIRECTION", "IN")));
        var resp = Cagir(efWsdl, req);
        HataVarsaFirlat(resp, "GetInvoice (gelen liste)");

        var sonuc = new List<GelenFaturaOzet>();
        // Every INVOICE element at any depth becomes one summary.
        foreach (var inv in resp.Descendants().Where(e => e.Name.LocalName == "INVOICE"))
        {
            // header may be null. The helpers all accept null, so a missing HEADER gives a zero
            // total, a null date, empty names and TRY.
            var header = inv.Elements().FirstOrDefault(e => e.Name.LocalName == "HEADER");
            // Ondalik uses the invariant culture with NumberStyles.Any, so "1234.50" parses as
            // 1234.50, and anything unparsable becomes 0. An empty element returns "" rather than
            // null, so it does not fall back to PAYABLE_AMOUNT.
            var toplam = Ondalik(Metin(header, "TAX_INCLUSIVE_TOTAL_AMOUNT") ?? Metin(header, "PAYABLE_AMOUNT"));
            sonuc.Add(new GelenFaturaOzet
            {
                Uuid = Ozellik(inv, "UUID") ?? "",
                EFatNo = Ozellik(inv, "ID") ?? "",
                Tarih = TarihAyristir(Metin(header, "ISSUE_DATE") ?? Metin(header, "CDATE")),
                SaticiAdi = Metin(header, "SUPPLIER") ?? "",
                SaticiVkn = Metin(header, "SENDER") ?? "",
                Toplam = toplam,
                Doviz = ParaBirimi(header) ?? "TRY"
            });
        }
        return sonuc;
    }

    /// <summary>
    /// UUID ile tek faturayı alır; içeriğin çözülmüş XML'ini ve fatura numarasını döner.
    /// </summary>
    public static (string? Xml, string? Id) GetInvoiceByUuid(string efWsdl, string sessionId, string uuid)
    {
        var req = new XElement(WsdlNs + "GetInvoiceRequest",
            ReqHeader(sessionId),
            new XElement("INVOICE_SEARCH_KEY", new XElement("UUID", uuid)));
        var resp = Cagir(efWsdl, req);
        HataVarsaFirlat(resp, "GetInvoice (UUID)");

        var inv = resp.Descendants().FirstOrDefault(e => e.Name.LocalName == "INVOICE");
        if (inv == null)
            return (null, null);

        // CONTENT is base64-decoded and read straight as UTF-8 text, with no unzip step.
        var icerik = Metin(inv, "CONTENT");
        if (string.IsNullOrEmpty(icerik))
            return (null, null);

        // Invalid base64 throws FormatException from this method, not IzibizHata.
        return (Encoding.UTF8.GetString(Convert.FromBase64String(icerik)), Ozellik(inv, "ID"));
    }

    // --- SOAP'ın ortak zarfı ---

    private static XElement ReqHeader(string sessionId, string compressed = "N") => new("REQUEST_HEADER",
        new XElement("SESSION_ID", sessionId),
        new XElement("APPLICATION_NAME", App),
        new XElement("CHANNEL_NAME", Channel),
        new XElement("COMPRESSED", compressed));

    /// <summary>
    /// WSDL adresindeki sorgu dizesini (?...) atarak servis adresini verir.
    /// </summary>
    private static string Endpoint(string wsdlUrl) => wsdlUrl.Split('?')[0];

    private static XElement Cagir(string wsdlUrl, XElement istekGovde)
    {
        XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        var env = new XElement(soapNs + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", "http://schemas.xmlsoap.org/soap/envelope/"),
            new XElement(soapNs + "Body", istekGovde));
        // DisableFormatting sends the envelope without added whitespace.
        var istekXml = env.ToString(SaveOptions.DisableFormatting);

        using var content = new StringContent(istekXml, Encoding.UTF8, "text/xml");
        content.Headers.Add("SOAPAction", "\"\"");
        HttpResponseMessage resp;
        try
        {
            // Only transport failures are caught here. The status code is not checked, so a fault
            // returned with an error status is still read and reported from the body below.
            resp = Http.PostAsync(Endpoint(wsdlUrl), content).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogDosyalariniYaz(istekGovde.Name.LocalName, istekXml, $"(bağlantı hatası: {ex.Message})");
            throw new IzibizHata($"İzibiz bağlantı hatası ({Endpoint(wsdlUrl)}): {ex.Message}");
        }
        var yanit = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Logging happens before any validation, so the raw response is saved even when parsing
        // fails. Each call overwrites the earlier files for the same operation name.
        LogDosyalariniYaz(istekGovde.Name.LocalName, istekXml, yanit);

        if (string.IsNullOrWhiteSpace(yanit))
            throw new IzibizHata($"İzibiz boş yanıt döndü (HTTP {(int)resp.StatusCode}).");

        XDocument doc;
        try
        {
            doc = XDocument.Parse(yanit);
        }
        catch (Exception ex)
        {
            throw new IzibizHata($"İzibiz yanıtı XML olarak ayrıştırılamadı: {ex.Message}");
        }

        // The body is the first element child of the first Body element at any depth, matched by
        // local name.
        var body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault();
        if (body == null)
            throw new IzibizHata("İzibiz yanıtında SOAP Body bulunamadı:\n" + yanit);
        if (body.Name.LocalName == "Fault")
        {
            // If faultstring is missing, the whole response text becomes the message.
            var msg = Metin(body, "faultstring") ?? yanit;
            throw new IzibizHata($"İzibiz SOAP Fault: {msg}");
        }
        return body;
    }

    /// <summary>
    /// Son istek ve yanıtı geçici klasörde işlem adıyla iki dosyaya yazar;
    /// log hatası sessizce yutulur.
    /// </summary>
    private static void LogDosyalariniYaz(string operasyon, string istek, string yanit)
    {
        try
        {
            // All log files share this folder under the user's temp path.
            var klasor = Path.Combine(Path.GetTempPath(), "CyvoDor", "EfaturaLog");
            Directory.CreateDirectory(klasor);
            // The password is masked before writing. The pattern matches only unprefixed PASSWORD
            // elements, which is how Login builds them.
            istek = Regex.Replace(istek, "<PASSWORD>[^<]*</PASSWORD>", "<PASSWORD>***</PASSWORD>");
            File.WriteAllText(Path.Combine(klasor, operasyon + ".request.xml"), istek, Encoding.UTF8);
            File.WriteAllText(Path.Combine(klasor, operasyon + ".response.xml"), yanit, Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// İndirilen listenin bir kopyasını belge tipi adıyla log klasörüne bırakır.
    /// </summary>
    private static void ZipOrnegiSakla(string zipYolu, string belgeTipi)
    {
        try
        {
            var klasor = Path.Combine(Path.GetTempPath(), "CyvoDor", "EfaturaLog");
            Directory.CreateDirectory(klasor);
            // overwrite keeps one file per document type and replaces it on every bulk download.
            File.Copy(zipYolu, Path.Combine(klasor, $"GetGibUserListToplu_{belgeTipi}.zip"), overwrite: true);
        }
        catch
        {
        }
    }

    // --- XML ayrıştırma yardımcıları ---

    private static void HataVarsaFirlat(XElement yanit, string islem)
    {
        // Only a direct ERROR_TYPE child of the body counts as an error.
        var hata = Element(yanit, "ERROR_TYPE");
        if (hata == null)
            return;
        var mesaj = Metin(hata, "ERROR_SHORT_DES") ?? "bilinmeyen hata";
        throw new IzibizHata($"{islem} hatası: {mesaj}");
    }

    /// <summary>
    /// A null parent gives null. Only direct children are searched, matched by local name in any
    /// namespace.
    /// </summary>
    private static XElement? Element(XElement? parent, string localName) => parent
        ?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// The text is trimmed, so whitespace-only content becomes an empty string, not null.
    /// </summary>
    private static string? Metin(XElement? parent, string localName) => Element(parent, localName)?.Value.Trim();

    private static string? Ozellik(XElement el, string ad) =>
        el.Attributes().FirstOrDefault(a => a.Name.LocalName == ad)?.Value;

    /// <summary>
    /// Null or unparsable input gives 0.
    /// </summary>
    private static decimal Ondalik(string? s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Null or unparsable input gives null, and parsing uses the invariant culture.
    /// </summary>
    private static DateTime? TarihAyristir(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// The currencyID attribute is taken from TAX_INCLUSIVE_TOTAL_AMOUNT if that element exists,
    /// otherwise from PAYABLE_AMOUNT.
    /// </summary>
    private static string? ParaBirimi(XElement? header) =>
        (Element(header, "TAX_INCLUSIVE_TOTAL_AMOUNT") ?? Element(header, "PAYABLE_AMOUNT"))
            ?.Attributes().FirstOrDefault(a => a.Name.LocalName == "currencyID")?.Value;
}
