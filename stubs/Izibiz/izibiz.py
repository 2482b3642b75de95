#!/usr/bin/env python3
# STAND-IN for the İzibiz e-invoice / e-archive SOAP web service (not the vendor's service).
# Written only from the calls src/Efatura/IzibizClient.cs makes: it answers LoginRequest,
# LogoutRequest, GetGibUserListRequest, SendInvoiceRequest, ArchiveInvoiceExtendedRequest,
# GetInvoiceStatusAllRequest, GetEArchiveInvoiceStatusRequest and GetInvoiceRequest with the
# element shapes the client reads. Every path is served alike: a branch's EFATURA_AUTWSDL,
# EFATURA_WSDL and EARSIV_WSDL (SUBELER) may all be http://127.0.0.1:<port>/<anything>?wsdl.
#
# It does the work on what it is sent and keeps it in a folder:
#   <folder>/giden/<UUID>.xml   the UBL documents sent (e-invoice and e-archive), as received
#   <folder>/giden/<UUID>.json  their envelope data and status
#   <folder>/gelen/*.xml        incoming UBL invoices (put there by hand or by a test);
#                               listed by GetInvoiceRequest DIRECTION=IN and fetched by UUID
#   <folder>/kullanicilar.xml   the GİB registered-user list it serves, read on every call:
#                               <USER_LIST><USER><IDENTIFIER/><ALIAS/><TITLE/><TYPE/>
#                               <REGISTER_TIME/><DOCUMENT_TYPE/>(INVOICE by default)</USER>…</USER_LIST>
#
# Usage: python3 izibiz.py PORT [FOLDER]    (binds 127.0.0.1 only)
import base64
import datetime
import glob
import io
import json
import os
import re
import sys
import threading
import uuid as uuidlib
import xml.etree.ElementTree as ET
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape, quoteattr

WSDL_NS = "http://schemas.i2i.com/ei/wsdl"
ARCHIVE_NS = "http://schemas.i2i.com/ei/wsdl/archive"
CBC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2}"
CAC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2}"

KLASOR = "."
OTURUMLAR = set()
KILIT = threading.Lock()


class Hata(Exception):
    def __init__(self, kod, mesaj):
        super().__init__(mesaj)
        self.kod, self.mesaj = kod, mesaj


def yerel(tag):
    return tag.rsplit("}", 1)[-1]


def cocuk(el, ad):
    if el is None:
        return None
    for c in el:
        if yerel(c.tag) == ad:
            return c
    return None


def metin(el, ad):
    c = cocuk(el, ad)
    return (c.text or "").strip() if c is not None else ""


def yol(el, *adlar):
    for ad in adlar:
        el = cocuk(el, ad)
    return el


def eleman(ad, deger):
    return "<%s>%s</%s>" % (ad, escape(str(deger)), ad)


def yanit(ad, ns, govde):
    return ('<?xml version="1.0" encoding="UTF-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
            '<ns:%s xmlns:ns="%s">%s</ns:%s></soap:Body></soap:Envelope>' % (ad, ns, govde, ad))


def donus():
    return "<REQUEST_RETURN><INTL_TXN_ID>%s</INTL_TXN_ID><RETURN_CODE>0</RETURN_CODE></REQUEST_RETURN>" % (uuidlib.uuid4().int % 10**9)


def oturum_kontrol(istek):
    sid = metin(cocuk(istek, "REQUEST_HEADER"), "SESSION_ID")
    with KILIT:
        if sid not in OTURUMLAR:
            raise Hata(10002, "Oturum geçersiz ya da süresi dolmuş (SESSION_ID).")
    return sid


def zip_coz(b64):
    try:
        veri = base64.b64decode(b64)
        with zipfile.ZipFile(io.BytesIO(veri)) as z:
            ad = z.namelist()[0]
            return z.read(ad).decode("utf-8-sig")
    except Exception as ex:
        raise Hata(10010, "Belge içeriği çözülemedi (base64 ZIP bekleniyor): %s" % ex)


def vkn_gecerli(v):
    return re.fullmatch(r"\d{10}|\d{11}", v or "") is not None


def ubl_oku(xml):
    """Fields of a UBL-TR invoice the service checks and lists."""
    try:
        kok = ET.fromstring(xml.encode("utf-8"))
    except ET.ParseError as ex:
        raise Hata(10011, "UBL XML ayrıştırılamadı: %s" % ex)
    if yerel(kok.tag) != "Invoice":
        raise Hata(10011, "Belge bir UBL Invoice değil.")

    def taraf(ad):
        p = yol(kok, ad, "Party")
        vkn = ""
        for pid in (p if p is not None else []):
            if yerel(pid.tag) == "PartyIdentification":
                i = cocuk(pid, "ID")
                if i is not None and i.get("schemeID") in ("VKN", "TCKN"):
                    vkn = (i.text or "").strip()
                    break
        unvan = metin(cocuk(p, "PartyName"), "Name")
        if not unvan:
            kisi = cocuk(p, "Person")
            unvan = (metin(kisi, "FirstName") + " " + metin(kisi, "FamilyName")).strip()
        return vkn, unvan

    sv, su = taraf("AccountingSupplierParty")
    av, au = taraf("AccountingCustomerParty")
    toplam = cocuk(cocuk(kok, "LegalMonetaryTotal"), "PayableAmount")
    return {
        "id": metin(kok, "ID"), "uuid": metin(kok, "UUID").upper(), "profil": metin(kok, "ProfileID"),
        "tarih": metin(kok, "IssueDate"), "satici_vkn": sv, "satici": su, "alici_vkn": av, "alici": au,
        "toplam": (toplam.text or "0").strip() if toplam is not None else "0",
        "doviz": toplam.get("currencyID", "TRY") if toplam is not None else "TRY",
        "satir": sum(1 for c in kok if yerel(c.tag) == "InvoiceLine"),
    }


def ubl_denetle(u, earsiv):
    if not u["id"] or not u["uuid"]:
        raise Hata(10012, "Faturada ID ya da UUID (ETTN) yok.")
    if earsiv != (u["profil"] == "EARSIVFATURA"):
        raise Hata(10013, "Senaryo uyuşmuyor: ProfileID %s bu servise gönderilemez." % (u["profil"] or "(boş)"))
    # 11111111111 is the stand-in number for an unknown end consumer, never a seller's.
    if not vkn_gecerli(u["satici_vkn"]) or u["satici_vkn"] == "11111111111":
        raise Hata(10014, "Satıcı VKN/TCKN geçersiz ya da boş: '%s'." % u["satici_vkn"])
    if not vkn_gecerli(u["alici_vkn"]):
        raise Hata(10015, "Alıcı VKN/TCKN geçersiz ya da boş: '%s'." % u["alici_vkn"])
    if u["satir"] == 0:
        raise Hata(10016, "Faturada satır (InvoiceLine) yok.")
    if os.path.exists(os.path.join(KLASOR, "giden", u["uuid"] + ".json")):
        raise Hata(10017, "Aynı ETTN (%s) ile belge daha önce alınmış." % u["uuid"])


def kaydet(u, xml, ek):
    d = os.path.join(KLASOR, "giden")
    os.makedirs(d, exist_ok=True)
    with open(os.path.join(d, u["uuid"] + ".xml"), "w", encoding="utf-8") as f:
        f.write(xml)
    meta = dict(u, **ek)
    meta.update(alindi=datetime.datetime.now().isoformat(timespec="seconds"),
                durum="SUCCEED", gib_kodu=1300)
    with open(os.path.join(d, u["uuid"] + ".json"), "w", encoding="utf-8") as f:
        json.dump(meta, f, ensure_ascii=False, indent=1)
    return meta


def kullanicilar(belge_tipi):
    yol_ = os.path.join(KLASOR, "kullanicilar.xml")
    if not os.path.exists(yol_):
        return []
    kok = ET.parse(yol_).getroot()
    return [u for u in kok.iter("USER")
            if (metin(u, "DOCUMENT_TYPE") or "INVOICE") == belge_tipi and metin(u, "IDENTIFIER")]


# --- operations ---

def op_login(istek):
    if not metin(istek, "USER_NAME") or not metin(istek, "PASSWORD"):
        raise Hata(10001, "Kullanıcı adı veya şifre hatalı.")
    sid = uuidlib.uuid4().hex
    with KILIT:
        OTURUMLAR.add(sid)
    return yanit("LoginResponse", WSDL_NS, donus() + eleman("SESSION_ID", sid))


def op_logout(istek):
    sid = metin(cocuk(istek, "REQUEST_HEADER"), "SESSION_ID")
    with KILIT:
        OTURUMLAR.discard(sid)
    return yanit("LogoutResponse", WSDL_NS, donus())


def op_gib_user_list(istek):
    oturum_kontrol(istek)
    tip = metin(istek, "DOCUMENT_TYPE") or "INVOICE"
    bas = metin(istek, "REGISTER_TIME_START")
    parcalar = []
    for u in kullanicilar(tip):
        kt = metin(u, "REGISTER_TIME")
        if bas and (not kt or kt < bas):
            continue
        parcalar.append("<USER>" + "".join(eleman(a, metin(u, a)) for a in
                        ("IDENTIFIER", "ALIAS", "TITLE", "TYPE", "REGISTER_TIME") if metin(u, a))
                        + (eleman("DELETED", "Y") if metin(u, "DELETED") == "Y" else "") + "</USER>")
    icerik = '<?xml version="1.0" encoding="UTF-8"?><USER_LIST>' + "".join(parcalar) + "</USER_LIST>"
    ms = io.BytesIO()
    with zipfile.ZipFile(ms, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("gibuserlist_%s.xml" % tip.lower(), icerik.encode("utf-8"))
    return yanit("GetGibUserListResponse", WSDL_NS,
                 donus() + eleman("CONTENT", base64.b64encode(ms.getvalue()).decode("ascii")))


def op_send_invoice(istek):
    oturum_kontrol(istek)
    gon, alici = cocuk(istek, "SENDER"), cocuk(istek, "RECEIVER")
    xml = zip_coz(metin(cocuk(istek, "INVOICE"), "CONTENT"))
    u = ubl_oku(xml)
    ubl_denetle(u, earsiv=False)
    gv = gon.get("vkn", "") if gon is not None else ""
    av = alici.get("vkn", "") if alici is not None else ""
    aa = alici.get("alias", "") if alici is not None else ""
    if gv != u["satici_vkn"]:
        raise Hata(10020, "SENDER vkn (%s) belgedeki satıcı VKN'si (%s) ile aynı değil." % (gv, u["satici_vkn"]))
    if av != u["alici_vkn"]:
        raise Hata(10021, "RECEIVER vkn (%s) belgedeki alıcı VKN'si (%s) ile aynı değil." % (av, u["alici_vkn"]))
    kayitli = [x for x in kullanicilar("INVOICE") if metin(x, "IDENTIFIER") == av and metin(x, "DELETED") != "Y"]
    if not any(metin(x, "ALIAS") == aa for x in kayitli):
        raise Hata(10022, "Alıcı kullanıcı bilgisi bulunamadı (VKN %s, posta kutusu '%s')." % (av, aa))
    kaydet(u, xml, {"tur": "EFATURA", "gonderici_etiket": gon.get("alias", ""), "alici_etiket": aa})
    return yanit("SendInvoiceResponse", WSDL_NS, donus() + eleman("INVOICE_ID", u["id"]))


def op_archive(istek):
    oturum_kontrol(istek)
    prop = yol(istek, "ArchiveInvoiceExtendedContent", "INVOICE_PROPERTIES")
    if metin(prop, "EARSIV_FLAG") != "Y":
        raise Hata(10030, "EARSIV_FLAG=Y bekleniyor.")
    xml = zip_coz(metin(prop, "INVOICE_CONTENT"))
    u = ubl_oku(xml)
    ubl_denetle(u, earsiv=True)
    ep = cocuk(prop, "EARSIV_PROPERTIES")
    kaydet(u, xml, {"tur": "EARSIV", "earsiv_tipi": metin(ep, "EARSIV_TYPE"), "eposta": metin(ep, "EARSIV_EMAIL_FLAG")})
    return yanit("ArchiveInvoiceExtendedResponse", ARCHIVE_NS, donus() + eleman("INVOICE_ID", u["id"]))


def meta_oku(uuid, tur):
    p = os.path.join(KLASOR, "giden", uuid.upper() + ".json")
    if not uuid or not os.path.exists(p):
        raise Hata(10040, "Belge bulunamadı (UUID %s)." % uuid)
    with open(p, encoding="utf-8") as f:
        m = json.load(f)
    if m.get("tur") != tur:
        raise Hata(10041, "UUID %s bir %s belgesi değil." % (uuid, tur))
    return m


def durum_govde(ad, m):
    return ("<%s>" % ad + eleman("UUID", m["uuid"]) + eleman("ID", m["id"]) + eleman("STATUS", m["durum"])
            + eleman("GIB_STATUS_CODE", m["gib_kodu"]) + eleman("STATUS_DESCRIPTION", "BAŞARIYLA TAMAMLANDI")
            + "</%s>" % ad)


def op_status(istek):
    oturum_kontrol(istek)
    m = meta_oku(metin(istek, "UUID"), "EFATURA")
    return yanit("GetInvoiceStatusAllResponse", WSDL_NS, donus() + durum_govde("INVOICE_STATUS", m))


def op_archive_status(istek):
    oturum_kontrol(istek)
    m = meta_oku(metin(istek, "UUID"), "EARSIV")
    return yanit("GetEArchiveInvoiceStatusResponse", ARCHIVE_NS, donus() + durum_govde("INVOICE", m))


def gelenler():
    for p in sorted(glob.glob(os.path.join(KLASOR, "gelen", "*.xml"))):
        with open(p, encoding="utf-8-sig") as f:
            xml = f.read()
        try:
            yield ubl_oku(xml), xml
        except Hata:
            continue


def fatura_eleman(u, xml=None):
    baslik = ("<HEADER>" + eleman("SENDER", u["satici_vkn"]) + eleman("RECEIVER", u["alici_vkn"])
              + eleman("SUPPLIER", u["satici"]) + eleman("CUSTOMER", u["alici"])
              + eleman("ISSUE_DATE", u["tarih"]) + eleman("PROFILEID", u["profil"])
              + "<PAYABLE_AMOUNT currencyID=%s>%s</PAYABLE_AMOUNT>" % (quoteattr(u["doviz"]), escape(u["toplam"]))
              + "<TAX_INCLUSIVE_TOTAL_AMOUNT currencyID=%s>%s</TAX_INCLUSIVE_TOTAL_AMOUNT>" % (quoteattr(u["doviz"]), escape(u["toplam"]))
              + "</HEADER>")
    icerik = eleman("CONTENT", base64.b64encode(xml.encode("utf-8")).decode("ascii")) if xml is not None else ""
    return "<INVOICE ID=%s UUID=%s>%s%s</INVOICE>" % (quoteattr(u["id"]), quoteattr(u["uuid"]), baslik, icerik)


def op_get_invoice(istek):
    oturum_kontrol(istek)
    anahtar = cocuk(istek, "INVOICE_SEARCH_KEY")
    uuid = metin(anahtar, "UUID").upper()
    parcalar = []
    if uuid:
        for u, xml in gelenler():
            if u["uuid"] == uuid:
                parcalar.append(fatura_eleman(u, xml))
        p = os.path.join(KLASOR, "giden", uuid + ".xml")
        if not parcalar and os.path.exists(p):
            with open(p, encoding="utf-8") as f:
                xml = f.read()
            parcalar.append(fatura_eleman(ubl_oku(xml), xml))
    else:
        if metin(anahtar, "DIRECTION") not in ("", "IN"):
            raise Hata(10050, "Yalnız DIRECTION=IN listelenir.")
        t1, t2 = metin(anahtar, "START_DATE")[:10], metin(anahtar, "END_DATE")[:10]
        for u, _ in gelenler():
            if (not t1 or u["tarih"] >= t1) and (not t2 or u["tarih"] <= t2):
                parcalar.append(fatura_eleman(u))
    return yanit("GetInvoiceResponse", WSDL_NS, donus() + "".join(parcalar))


ISLEMLER = {
    "LoginRequest": (op_login, WSDL_NS),
    "LogoutRequest": (op_logout, WSDL_NS),
    "GetGibUserListRequest": (op_gib_user_list, WSDL_NS),
    "SendInvoiceRequest": (op_send_invoice, WSDL_NS),
    "ArchiveInvoiceExtendedRequest": (op_archive, ARCHIVE_NS),
    "GetInvoiceStatusAllRequest": (op_status, WSDL_NS),
    "GetEArchiveInvoiceStatusRequest": (op_archive_status, ARCHIVE_NS),
    "GetInvoiceRequest": (op_get_invoice, WSDL_NS),
}


class Isleyici(BaseHTTPRequestHandler):
    def gonder(self, kod, govde, tur="text/xml; charset=utf-8"):
        b = govde.encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        # A ?wsdl request gets a short note: the client posts envelopes and never reads a WSDL.
        self.gonder(200, "İzibiz stand-in (CyvoDor): SOAP 1.1 POST; işlemler: %s\n" % ", ".join(ISLEMLER),
                    "text/plain; charset=utf-8")

    def do_POST(self):
        uzunluk = int(self.headers.get("Content-Length") or 0)
        ham = self.rfile.read(uzunluk)
        try:
            kok = ET.fromstring(ham)
            govde = next(e for e in kok.iter() if yerel(e.tag) == "Body")
            istek = list(govde)[0]
        except Exception as ex:
            self.gonder(500, fault("İstek SOAP zarfı olarak okunamadı: %s" % ex))
            return
        ad = yerel(istek.tag)
        if ad not in ISLEMLER:
            self.gonder(500, fault("Bilinmeyen işlem: %s" % ad))
            return
        islev, ns = ISLEMLER[ad]
        try:
            self.gonder(200, islev(istek))
        except Hata as h:
            self.gonder(200, yanit(ad.replace("Request", "Response"), ns,
                                   "<ERROR_TYPE>%s%s</ERROR_TYPE>" % (eleman("ERROR_CODE", h.kod), eleman("ERROR_SHORT_DES", h.mesaj))))
        except Exception as ex:
            self.gonder(500, fault("%s: %s" % (type(ex).__name__, ex)))

    def log_message(self, bicim, *args):
        sys.stderr.write("%s izibiz %s\n" % (datetime.datetime.now().isoformat(timespec="seconds"), bicim % args))


def fault(mesaj):
    return ('<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
            '<soap:Body><soap:Fault><faultcode>soap:Server</faultcode>%s</soap:Fault></soap:Body></soap:Envelope>'
            % eleman("faultstring", mesaj))


def main():
    global KLASOR
    if len(sys.argv) < 2:
        sys.exit("kullanım: izibiz.py PORT [KLASÖR]")
    port = int(sys.argv[1])
    KLASOR = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else ".")
    for d in ("giden", "gelen"):
        os.makedirs(os.path.join(KLASOR, d), exist_ok=True)
    sunucu = ThreadingHTTPServer(("127.0.0.1", port), Isleyici)
    sys.stderr.write("izibiz stand-in 127.0.0.1:%d, klasör %s\n" % (port, KLASOR))
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
