#!/usr/bin/env python3
"""Stand-in for the TalvoVia web server (an outside service; not the vendor's code).

Written from its only caller, TalvoViaApiServis in src/Data/LogServis.2.cs, which the
"Bakiye Yükleme Talepleri" screen (KantinBakiyeTalepListForm, "Dekont Görüntüle") uses to fetch
the bank receipt a parent attached to a balance top-up request. It answers only the two calls
the program makes, at the address the TalvoViaUrl setting names (e.g. http://127.0.0.1:8095):

  POST /api/auth/login                  JSON {"rol": "yonetici", "email": ..., "password": ...}
       -> 200 {"success": true, "token": "..."} when e-mail and password match the ones given
          below, else 401 {"success": false, "message": "..."}
  GET  /api/panel/yonetici/dekont/{id}  header "Authorization: Bearer <token>"
       -> 200 with the receipt file of request {id}, Content-Type by its extension
          (application/pdf, image/png, image/jpeg); 401 for a missing or unknown token;
          404 when the folder holds no file for that request

Receipt files are read from a folder: <folder>/<id>.pdf, <id>.png, <id>.jpg or <id>.jpeg.

    python3 stubs/TalvoVia/talvovia.py [--port 8095] [--eposta yonetici@okul.test]
                                       [--sifre 1234] [--dekont-klasor DIR]
"""
import argparse
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TURLER = {".pdf": "application/pdf", ".png": "image/png", ".jpg": "image/jpeg", ".jpeg": "image/jpeg"}


def sunucu_kur(eposta, sifre, klasor):
    tokenlar = set()

    class Isleyici(BaseHTTPRequestHandler):
        def _json(self, kod, govde):
            veri = json.dumps(govde, ensure_ascii=False).encode("utf-8")
            self.send_response(kod)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(veri)))
            self.end_headers()
            self.wfile.write(veri)

        def do_POST(self):
            if self.path.rstrip("/") != "/api/auth/login":
                return self._json(404, {"success": False, "message": "Bulunamadı."})
            uzunluk = int(self.headers.get("Content-Length") or 0)
            try:
                istek = json.loads(self.rfile.read(uzunluk) or b"{}")
            except ValueError:
                return self._json(400, {"success": False, "message": "Geçersiz istek."})
            if istek.get("rol") != "yonetici" or istek.get("email") != eposta or istek.get("password") != sifre:
                return self._json(401, {"success": False, "message": "E-posta veya şifre hatalı."})
            token = secrets.token_hex(16)
            tokenlar.add(token)
            return self._json(200, {"success": True, "token": token})

        def do_GET(self):
            onek = "/api/panel/yonetici/dekont/"
            if not self.path.startswith(onek):
                return self._json(404, {"success": False, "message": "Bulunamadı."})
            yetki = self.headers.get("Authorization") or ""
            if not yetki.startswith("Bearer ") or yetki[7:] not in tokenlar:
                return self._json(401, {"success": False, "message": "Oturum geçersiz."})
            talep = self.path[len(onek):].strip("/")
            if not talep.isdigit():
                return self._json(404, {"success": False, "message": "Bulunamadı."})
            for uzanti, tur in TURLER.items():
                yol = os.path.join(klasor, talep + uzanti)
                if os.path.isfile(yol):
                    with open(yol, "rb") as f:
                        veri = f.read()
                    self.send_response(200)
                    self.send_header("Content-Type", tur)
                    self.send_header("Content-Length", str(len(veri)))
                    self.end_headers()
                    self.wfile.write(veri)
                    return
            return self._json(404, {"success": False, "message": "Dekont bulunamadı."})

        def log_message(self, fmt, *args):
            print("talvovia: " + fmt % args, flush=True)

    return Isleyici


def main():
    ap = argparse.ArgumentParser(description="TalvoVia stand-in (login + dekont download)")
    ap.add_argument("--port", type=int, default=8095)
    ap.add_argument("--eposta", default="yonetici@okul.test")
    ap.add_argument("--sifre", default="1234")
    ap.add_argument("--dekont-klasor", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "dekont"))
    a = ap.parse_args()
    sunucu = ThreadingHTTPServer(("127.0.0.1", a.port), sunucu_kur(a.eposta, a.sifre, a.dekont_klasor))
    print(f"talvovia: http://127.0.0.1:{a.port} (dekontlar: {a.dekont_klasor})", flush=True)
    try:
        sunucu.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
