#!/usr/bin/env bash
# Starts the SMTP stand-in (smtp.py, a stand-in that keeps what it is sent; not a mail server)
# in the background on 127.0.0.1. Idempotent: when something already answers on the port it
# does nothing.
#   $1 / SMTP_PORT   port (default 2525)
#   $2 / SMTP_VERI   folder for the messages it receives (default /tmp/cyvodor-smtp)
# The program is pointed at it by its CONFIG keys (EpostaAyarForm):
#   SmtpSunucu=127.0.0.1  SmtpPort=2525  SmtpSsl=0  SmtpGonderen=<any address>
set -euo pipefail

BURASI=$(cd "$(dirname "$0")" && pwd)
PORT=${1:-${SMTP_PORT:-2525}}
VERI=${2:-${SMTP_VERI:-/tmp/cyvodor-smtp}}

exec bash "$BURASI/../py-baslat.sh" smtp "$BURASI/smtp.py" "$PORT" "$VERI"
