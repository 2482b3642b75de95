#!/usr/bin/env bash
# Starts the İzibiz e-invoice stand-in (izibiz.py, a stand-in written from the program's
# calls, not the vendor's service) in the background on 127.0.0.1.
# Idempotent: when something already answers on the port it does nothing.
#   $1 / IZIBIZ_PORT   port (default 8095)
#   $2 / IZIBIZ_VERI   folder for the documents it receives (default /tmp/cyvodor-izibiz)
# A branch is pointed at it by its SUBELER addresses, e.g.
#   EFATURA_AUTWSDL=http://127.0.0.1:8095/AuthenticationWS?wsdl
#   EFATURA_WSDL=http://127.0.0.1:8095/EInvoiceWS?wsdl
#   EARSIV_WSDL=http://127.0.0.1:8095/EIArchiveWS/EFaturaArchive?wsdl
set -euo pipefail

BURASI=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-${IZIBIZ_PORT:-8095}}
VERI=${2:-${IZIBIZ_VERI:-/tmp/cyvodor-izibiz}}

cevapliyor() { python3 -c "import socket,sys; s=socket.socket(); s.settimeout(1); sys.exit(s.connect_ex(('127.0.0.1', $PORT)))"; }

if cevapliyor; then
    echo "izibiz: 127.0.0.1:$PORT üzerinde zaten çalışıyor"
    exit 0
fi

mkdir -p "$VERI"
nohup python3 "$BURASI/izibiz.py" "$PORT" "$VERI" >>"$VERI/izibiz.log" 2>&1 &
echo $! >"$VERI/izibiz.pid"

for _ in $(seq 1 50); do
    if cevapliyor; then
        echo "izibiz: 127.0.0.1:$PORT (pid $(cat "$VERI/izibiz.pid"), klasör $VERI)"
        exit 0
    fi
    sleep 0.1
done
echo "izibiz: başlamadı, bkz. $VERI/izibiz.log" >&2
exit 1
