#!/usr/bin/env python3
# STAND-IN for an SMTP mail server (not a real mail server; it delivers nothing onward).
# Written for what src/Satis/MailServis.Gonder sends through System.Net.Mail.SmtpClient:
# EHLO/HELO, optional AUTH LOGIN/PLAIN (any user and password accepted), MAIL FROM, RCPT TO,
# DATA, RSET, NOOP, QUIT. No STARTTLS: set the CONFIG key SmtpSsl=0 (EpostaAyarForm "SSL" off).
#
# Every message it is given is kept as <folder>/<time>-<n>.eml (the raw DATA, headers and
# MIME parts as sent, attachments included) with <folder>/<time>-<n>.json beside it
# (envelope: from, to list, size).
#
# Usage: python3 smtp.py PORT [FOLDER]    (binds 127.0.0.1 only)
# The program is pointed at it by its CONFIG keys, e.g. SmtpSunucu=127.0.0.1, SmtpPort=2525,
# SmtpSsl=0, SmtpGonderen=muhasebe@firma.test.
import base64
import datetime
import itertools
import json
import os
import socketserver
import sys
import threading

KLASOR = "."
SAYAC = itertools.count(1)
KILIT = threading.Lock()


def kaydet(gonderen, alicilar, veri):
    with KILIT:
        ad = datetime.datetime.now().strftime("%Y%m%d-%H%M%S") + "-%d" % next(SAYAC)
    with open(os.path.join(KLASOR, ad + ".eml"), "wb") as f:
        f.write(veri)
    with open(os.path.join(KLASOR, ad + ".json"), "w", encoding="utf-8") as f:
        json.dump({"from": gonderen, "to": alicilar, "size": len(veri)}, f, ensure_ascii=False)
    return ad


class Oturum(socketserver.StreamRequestHandler):
    def yaz(self, satir):
        self.wfile.write((satir + "\r\n").encode("ascii"))
        self.wfile.flush()

    def oku(self):
        satir = self.rfile.readline(65536)
        if not satir:
            return None
        return satir.decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        gonderen, alicilar = None, []
        self.yaz("220 127.0.0.1 SMTP stand-in ready")
        while True:
            satir = self.oku()
            if satir is None:
                return
            komut = satir[:4].upper()
            arg = satir[4:].strip()
            if komut == "EHLO":
                self.wfile.write(b"250-127.0.0.1\r\n250-8BITMIME\r\n250-SMTPUTF8\r\n250-AUTH LOGIN PLAIN\r\n250 OK\r\n")
                self.wfile.flush()
            elif komut == "HELO":
                self.yaz("250 127.0.0.1")
            elif komut == "AUTH":
                yontem = arg.split()
                if yontem and yontem[0].upper() == "LOGIN":
                    if len(yontem) < 2:
                        self.yaz("334 " + base64.b64encode(b"Username:").decode())
                        self.oku()
                    self.yaz("334 " + base64.b64encode(b"Password:").decode())
                    self.oku()
                elif yontem and yontem[0].upper() == "PLAIN" and len(yontem) < 2:
                    self.yaz("334 ")
                    self.oku()
                self.yaz("235 2.7.0 Authentication successful")
            elif komut == "MAIL":
                gonderen, alicilar = arg.split(":", 1)[-1].strip().split()[0].strip("<>"), []
                self.yaz("250 2.1.0 OK")
            elif komut == "RCPT":
                if gonderen is None:
                    self.yaz("503 5.5.1 MAIL first")
                    continue
                alicilar.append(arg.split(":", 1)[-1].strip().split()[0].strip("<>"))
                self.yaz("250 2.1.5 OK")
            elif komut == "DATA":
                if not alicilar:
                    self.yaz("503 5.5.1 RCPT first")
                    continue
                self.yaz("354 End data with <CR><LF>.<CR><LF>")
                parcalar = []
                while True:
                    ham = self.rfile.readline(1 << 20)
                    if not ham:
                        return
                    if ham in (b".\r\n", b".\n"):
                        break
                    if ham.startswith(b".."):
                        ham = ham[1:]
                    parcalar.append(ham)
                ad = kaydet(gonderen, alicilar, b"".join(parcalar))
                gonderen, alicilar = None, []
                self.yaz("250 2.0.0 OK queued as " + ad)
            elif komut == "RSET":
                gonderen, alicilar = None, []
                self.yaz("250 2.0.0 OK")
            elif komut == "NOOP":
                self.yaz("250 2.0.0 OK")
            elif komut == "QUIT":
                self.yaz("221 2.0.0 Bye")
                return
            else:
                self.yaz("502 5.5.2 Command not implemented")


class Sunucu(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global KLASOR
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 2525
    KLASOR = sys.argv[2] if len(sys.argv) > 2 else "."
    os.makedirs(KLASOR, exist_ok=True)
    with Sunucu(("127.0.0.1", port), Oturum) as s:
        print("smtp stand-in: 127.0.0.1:%d -> %s" % (port, KLASOR), flush=True)
        s.serve_forever()


if __name__ == "__main__":
    main()
