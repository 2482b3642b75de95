#!/usr/bin/env bash
# yazici-kur.sh — test-environment setup, not part of the program: makes the PDF printer the code
# asks for ("Microsoft Print to PDF", src/Rapor/EkstreRapor.cs PdfYazici) exist on Linux as a CUPS
# queue backed by cups-pdf. It installs nothing: it needs Debian's `cups` and
# `printer-driver-cups-pdf` already installed. Idempotent: run it any number of times.
#   - starts cupsd if it is not running;
#   - points cups-pdf's Out at $CYVODOR_PDF_DIR (default /tmp/cyvodor-pdf), where the PDFs land;
#   - creates the queue Microsoft_Print_to_PDF (CUPS queue names cannot hold spaces, so the
#     code's exact name cannot exist under CUPS; the description carries the full name).
# Then stubs/Cups/cups-kur.sh lets Mono find the queue under the code's name.
# Usage: bash stubs/yazici-kur.sh
set -euo pipefail

KUYRUK="Microsoft_Print_to_PDF"
ACIKLAMA="Microsoft Print to PDF"
CIKIS="${CYVODOR_PDF_DIR:-/tmp/cyvodor-pdf}"
PPD=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
CONF=/etc/cups/cups-pdf.conf

for k in cupsd lpadmin lpstat; do
    command -v "$k" >/dev/null || { echo "yazici-kur: '$k' yok — gerekli: apt-get install cups printer-driver-cups-pdf" >&2; exit 1; }
done
[ -f "$PPD" ] && [ -f "$CONF" ] || { echo "yazici-kur: cups-pdf yok — gerekli: apt-get install printer-driver-cups-pdf" >&2; exit 1; }

# cups-pdf output folder (one line "Out <dir>"; replaces the packaged ${HOME}/PDF).
mkdir -p "$CIKIS"; chmod 1777 "$CIKIS"
if ! grep -qx "Out $CIKIS" "$CONF"; then
    sed -i -E '/^[#[:space:]]*Out[[:space:]]/d' "$CONF"
    echo "Out $CIKIS" >> "$CONF"
    yeniden=1
fi

# cupsd: start when the scheduler does not answer; restart only if the config just changed.
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
elif [ "${yeniden:-0}" = 1 ] && [ -f /run/cups/cupsd.pid ]; then
    kill -HUP "$(cat /run/cups/cupsd.pid)"; sleep 1
fi
for _ in $(seq 1 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpstat -r | grep -q "is running" || { echo "yazici-kur: cupsd başlamadı" >&2; exit 1; }

# The queue (lpadmin -p on an existing queue only updates it).
lpadmin -p "$KUYRUK" -E -v cups-pdf:/ -P "$PPD" -D "$ACIKLAMA" 2> >(grep -v "drivers are deprecated" >&2)
cupsenable "$KUYRUK"; cupsaccept "$KUYRUK"

lpstat -v "$KUYRUK" >/dev/null && echo "yazici-kur: kuyruk $KUYRUK hazır, PDF'ler: $CIKIS"

# Mono lists the queue under the name the code prints to, and writes PDF on PrintToFile (stubs/Cups).
bash "$(dirname "$0")/Cups/cups-kur.sh"
