#!/usr/bin/env bash
# Builds the solution and runs every test against a private PostgreSQL 15 cluster that lives only for this run.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
pgbin=$(pg_config --bindir)
data=$(mktemp -d /tmp/albetro-testdb.XXXXXX)
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
run_as() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$data"
stop() { run_as "$pgbin/pg_ctl" -D "$data/db" -m immediate stop >/dev/null 2>&1 || true; rm -rf "$data"; }
trap stop EXIT
run_as "$pgbin/initdb" -D "$data/db" -U albetro --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
run_as "$pgbin/pg_ctl" -D "$data/db" -l "$data/db/server.log" -w \
  -o "-p $port -c listen_addresses=127.0.0.1 -k $data/db -c max_connections=200" start >/dev/null
export ALBETRO_DB_CONNECTION="Host=127.0.0.1;Port=$port;Username=albetro;Database=postgres"
dotnet test "$root/Albetro.sln" -v q "$@"
