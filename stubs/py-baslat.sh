#!/usr/bin/env bash
# Shared start routine of the Python stand-ins (stubs/Izibiz, stubs/Smtp; each is a stand-in,
# not the real service): starts SCRIPT on 127.0.0.1 in the background unless something already
# answers on PORT, then waits (up to 5 s) until it answers.
#   py-baslat.sh NAME SCRIPT PORT FOLDER
# The server is run as `python3 SCRIPT PORT FOLDER`; its output goes to FOLDER/NAME.log and its
# pid to FOLDER/NAME.pid.
set -euo pipefail

AD=$1 BETIK=$2 PORT=$3 VERI=$4

cevapliyor() { python3 -c "import socket,sys; s=socket.socket(); s.settimeout(1); sys.exit(s.connect_ex(('127.0.0.1', $PORT)))"; }

if cevapliyor; then
    echo "$AD: 127.0.0.1:$PORT üzerinde zaten çalışıyor"
    exit 0
fi

mkdir -p "$VERI"
nohup python3 "$BETIK" "$PORT" "$VERI" >>"$VERI/$AD.log" 2>&1 &
echo $! >"$VERI/$AD.pid"

for _ in $(seq 1 50); do
    if cevapliyor; then
        echo "$AD: 127.0.0.1:$PORT (pid $(cat "$VERI/$AD.pid"), klasör $VERI)"
        exit 0
    fi
    sleep 0.1
done
echo "$AD: başlamadı, bkz. $VERI/$AD.log" >&2
exit 1
