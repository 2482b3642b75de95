#!/usr/bin/env bash
# Starts the PostgreSQL 15 server that stands in for SQL Server (see stubs/SqlClient):
# 127.0.0.1, port 1433, local connections trusted, in a data folder of its own.
# Idempotent: makes the folder when it is missing, starts the server when it is not running,
# and waits until it answers. CI, the tests and the start command all run this script.
#   PG_VERI  data folder (default: /tmp/cyvodor-pg15)
#   PG_PORT  port (default: 1433)
set -euo pipefail

PG_BIN=${PG_BIN:-/usr/lib/postgresql/15/bin}
PG_VERI=${PG_VERI:-/tmp/cyvodor-pg15}
PG_PORT=${PG_PORT:-1433}

if [ ! -x "$PG_BIN/postgres" ]; then
    echo "pg-baslat: $PG_BIN/postgres yok (Debian'ın postgresql-15 paketi kurulu olmalı)" >&2
    exit 1
fi

# The server refuses to run as root: as root it runs as the postgres user.
if [ "$(id -u)" = 0 ]; then
    kos() { runuser -u postgres -- "$@"; }
    sahip=postgres
else
    kos() { "$@"; }
    sahip=$(id -un)
fi

hazir() { "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p "$PG_PORT"; }

if hazir; then
    echo "pg-baslat: PostgreSQL 127.0.0.1:$PG_PORT üzerinde zaten çalışıyor"
    exit 0
fi

if [ ! -s "$PG_VERI/PG_VERSION" ]; then
    mkdir -p "$PG_VERI"
    chown "$sahip" "$PG_VERI"
    chmod 700 "$PG_VERI"
    # ICU tr-TR: ORDER BY, UPPER/LOWER and ILIKE follow Turkish rules, as Turkish_CI_AS does.
    kos "$PG_BIN/initdb" -D "$PG_VERI" -U postgres --auth=trust --encoding=UTF8 \
        --locale=C.UTF-8 --locale-provider=icu --icu-locale=tr-TR >/dev/null
    cat >>"$PG_VERI/postgresql.conf" <<EOF
# pg-baslat.sh
listen_addresses = '127.0.0.1'
port = $PG_PORT
unix_socket_directories = '$PG_VERI'
max_connections = 300
fsync = off
synchronous_commit = off
full_page_writes = off
log_min_messages = warning
EOF
    cat >"$PG_VERI/pg_hba.conf" <<EOF
local all all trust
host  all all 127.0.0.1/32 trust
host  all all ::1/128 trust
EOF
fi

# A stale pid file from a killed server would stop pg_ctl.
if [ -f "$PG_VERI/postmaster.pid" ] && ! kos "$PG_BIN/pg_ctl" -D "$PG_VERI" status >/dev/null 2>&1; then
    rm -f "$PG_VERI/postmaster.pid"
fi

kos "$PG_BIN/pg_ctl" -D "$PG_VERI" -l "$PG_VERI/sunucu.log" -w -t 60 start >/dev/null

for _ in $(seq 1 60); do
    if hazir; then
        echo "pg-baslat: PostgreSQL 127.0.0.1:$PG_PORT hazır ($PG_VERI)"
        exit 0
    fi
    sleep 1
done
echo "pg-baslat: PostgreSQL başlamadı; bkz. $PG_VERI/sunucu.log" >&2
exit 1
