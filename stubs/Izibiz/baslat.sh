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

exec bash "$BURASI/../py-baslat.sh" izibiz "$BURASI/izibiz.py" "$PORT" "$VERI"
