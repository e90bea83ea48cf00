#!/usr/bin/env bash
# Starts a local PostgreSQL 15 on 127.0.0.1:${PGPORT:-5439} with the role prilenix/prilenix
# (superuser, so the host can create its databases); installs Debian's postgresql-15 when missing.
set -euo pipefail
PGPORT=${PGPORT:-5439}
PGDATA=${PGDATA:-/tmp/prilenix-pg}
BIN=/usr/lib/postgresql/15/bin
if [ ! -x "$BIN/initdb" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15 >/dev/null
fi
if ! "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PGPORT"; then
  if [ ! -s "$PGDATA/PG_VERSION" ]; then
    mkdir -p "$PGDATA" && chown postgres "$PGDATA"
    su postgres -c "$BIN/initdb -D $PGDATA -U postgres -A trust >/dev/null"
  fi
  su postgres -c "$BIN/pg_ctl -s -D $PGDATA -o '-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1' -l $PGDATA/server.log -w start"
fi
psql -q -h 127.0.0.1 -p "$PGPORT" -U postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname='prilenix'" | grep -q 1 \
  || psql -q -h 127.0.0.1 -p "$PGPORT" -U postgres -c "CREATE ROLE prilenix LOGIN SUPERUSER PASSWORD 'prilenix'"
