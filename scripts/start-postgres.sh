#!/usr/bin/env bash
# Starts a throw-away PostgreSQL cluster on 127.0.0.1:5432 with the role and database the code
# names (sydario / change-me / sydario). Installs the server from Debian when it is missing.
set -euo pipefail
PGPORT="${PGPORT:-5432}"
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
BIN=$(dirname "$(ls -d /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
if pg_isready -h 127.0.0.1 -p "$PGPORT" -q 2>/dev/null; then
  echo "PostgreSQL already answers on 127.0.0.1:$PGPORT"
else
  DATA=$(mktemp -d /tmp/sydario-pg.XXXXXX)
  chown postgres:postgres "$DATA"
  su postgres -s /bin/sh -c "$BIN/initdb -D '$DATA' -U postgres -A trust >/dev/null"
  su postgres -s /bin/sh -c "$BIN/pg_ctl -D '$DATA' -o \"-c listen_addresses=127.0.0.1 -p $PGPORT -k /tmp\" -l '$DATA/server.log' -w start >/dev/null"
  echo "PostgreSQL started on 127.0.0.1:$PGPORT ($DATA)"
fi
psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qtAc "SELECT 1 FROM pg_roles WHERE rolname='sydario'" | grep -q 1 \
  || psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "CREATE ROLE sydario LOGIN SUPERUSER PASSWORD 'change-me'"
psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qtAc "SELECT 1 FROM pg_database WHERE datname='sydario'" | grep -q 1 \
  || psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "CREATE DATABASE sydario OWNER sydario"
