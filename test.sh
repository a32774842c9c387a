#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL (loopback, schema loaded) and the SMTP stand-in,
# builds, and runs the tests. The services stay up for the start command in README.md.
set -euo pipefail
cd "$(dirname "$0")"
RUN=/tmp/sendho

if ! dpkg -s mono-complete python3-aiosmtpd postgresql openssl >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete python3-aiosmtpd postgresql openssl >/dev/null
fi
install -d -m 755 "$RUN"

# PostgreSQL on localhost:5433 only, owner sendho with trust auth, schema loaded once.
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres() { runuser -u postgres -- "$@"; }
if [ ! -d "$RUN/pg" ]; then
    install -d -o postgres "$RUN/pg"
    as_postgres "$PGBIN/initdb" -D "$RUN/pg" -U sendho -A trust -E UTF8 --locale C >/dev/null
    NEW_DB=1
fi
if ! as_postgres "$PGBIN/pg_ctl" -D "$RUN/pg" status >/dev/null; then
    as_postgres "$PGBIN/pg_ctl" -D "$RUN/pg" -l "$RUN/pg/server.log" -w start \
        -o "-p 5433 -c listen_addresses=localhost -c unix_socket_directories=''" >/dev/null
fi
if [ -n "${NEW_DB:-}" ]; then
    createdb -h localhost -p 5433 -U sendho sendho
    psql -q -v ON_ERROR_STOP=1 -h localhost -p 5433 -U sendho -d sendho -f src/schema.sql
fi

# A certificate for localhost that Mono trusts, then the SMTP stand-in on the ini's port.
if [ ! -f "$RUN/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$RUN/key.pem" -out "$RUN/cert.pem" 2>/dev/null
    cert-sync --user "$RUN/cert.pem" >/dev/null
fi
port=$(sed -n 's/^MailServerPort=\([0-9]*\).*/\1/p' src/SendHO.ini)
smtp_up() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! smtp_up; then
    nohup /usr/bin/python3 stubs/smtpd.py src/SendHO.ini "$RUN" >"$RUN/smtpd.log" 2>&1 &
    for _ in $(seq 50); do smtp_up && break; sleep 0.2; done
fi

dotnet test tests/SendHO.Tests
