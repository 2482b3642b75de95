#!/usr/bin/env bash
# cups-kur.sh — test-environment setup, not part of the program: lets Mono's System.Drawing see the
# CUPS queue Microsoft_Print_to_PDF (stubs/yazici-kur.sh) under the name the code prints to,
# "Microsoft Print to PDF", and makes a PrintToFile job on it write a PDF (see cupsad.c).
#   - builds libcupsad.so from cupsad.c with gcc (needs libcups.so.2) into $CUPSAD_DIR
#     (default /usr/local/lib/cyvodor);
#   - writes Mono's configuration for the System.Drawing assembly,
#     ${MONO_CFG_DIR:-/etc}/mono/assemblies/System.Drawing/System.Drawing.config, sending five of its
#     libcups calls to libcupsad.so. It has to be that file: System.Drawing's own
#     System.Drawing.dll.config maps libcups, and an assembly's map wins over MONO_CONFIG's.
# Idempotent; needs write access to both places (root). Nothing is needed on Windows.
# Usage: bash stubs/Cups/cups-kur.sh
set -euo pipefail

BURA="$(cd "$(dirname "$0")" && pwd)"
HEDEF="${CUPSAD_DIR:-/usr/local/lib/cyvodor}"
AYAR="${MONO_CFG_DIR:-/etc}/mono/assemblies/System.Drawing/System.Drawing.config"
KUTUP="$HEDEF/libcupsad.so"

mkdir -p "$HEDEF" "$(dirname "$AYAR")"
# Built beside and renamed, so a running Mono keeps the copy it has mapped.
gcc -shared -fPIC -O2 -Wall -o "$KUTUP.yeni" "$BURA/cupsad.c" -l:libcups.so.2
mv -f "$KUTUP.yeni" "$KUTUP"

# The last dllmap is read first: libcups stays libcups.so.2 except for the functions named above it.
yeni="$(mktemp)"
{
    echo '<configuration>'
    echo '	<dllmap dll="libcups" os="!windows">'
    for f in GetDests FreeDests TempFd GetPPD PrintFile; do
        echo "		<dllentry dll=\"$KUTUP\" name=\"cups$f\" target=\"cupsad_$f\"/>"
    done
    echo '	</dllmap>'
    echo '	<dllmap dll="libcups" target="libcups.so.2" os="!windows"/>'
    echo '</configuration>'
} > "$yeni"
if cmp -s "$yeni" "$AYAR"; then rm -f "$yeni"; else mv -f "$yeni" "$AYAR"; chmod 644 "$AYAR"; fi

echo "cups-kur: $KUTUP, $AYAR hazır"
