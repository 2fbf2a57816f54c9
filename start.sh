#!/usr/bin/env bash
# Starts Albetro on this machine, in console mode: a PostgreSQL 15 cluster kept in .data/postgres, the stand-ins
# under stubs/ (central cloud API with the relay, KBS service, print spooler, Beko X30 SDK, DPAPI), then the server,
# which migrates its database on start. Prints the URL; Ctrl-C stops everything it started.
# Ports can be moved with ALBETRO_HTTP_PORT, ALBETRO_TLS_PORT, ALBETRO_RELAY_PORT, ALBETRO_PG_PORT, ALBETRO_CENTRAL_PORT
# and ALBETRO_KBS_PORT.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
data="$root/.data"
http_port=${ALBETRO_HTTP_PORT:-5180}
pg_port=${ALBETRO_PG_PORT:-55432}
central_port=${ALBETRO_CENTRAL_PORT:-5290}
kbs_port=${ALBETRO_KBS_PORT:-5291}
pgbin=$(pg_config --bindir)
mkdir -p "$data"/{logs,spool/"Kasa Yazıcısı",spool/"Mutfak Yazıcısı",backups,secrets,updates,dpapi,central,kbs}

run_as() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
pids=()
stop() {
  trap - INT TERM EXIT
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  wait 2>/dev/null || true
  run_as "$pgbin/pg_ctl" -D "$data/postgres" -m fast stop >/dev/null 2>&1 || true
  echo "Albetro durdu."
}
trap stop INT TERM EXIT

# PostgreSQL, kept between runs.
if [ ! -f "$data/postgres/PG_VERSION" ]; then
  mkdir -p "$data/postgres"
  [ "$(id -u)" = 0 ] && chown postgres "$data/postgres"
  run_as "$pgbin/initdb" -D "$data/postgres" -U albetro --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
[ "$(id -u)" = 0 ] && chown postgres "$data/postgres"
run_as "$pgbin/pg_ctl" -D "$data/postgres" -l "$data/postgres/server.log" -w \
  -o "-p $pg_port -c listen_addresses=127.0.0.1 -k $data/postgres" start >/dev/null
psql -h 127.0.0.1 -p "$pg_port" -U albetro -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'albetro'" | grep -q 1 \
  || psql -h 127.0.0.1 -p "$pg_port" -U albetro -d postgres -qc "CREATE DATABASE albetro"

# Stand-ins.
sh "$root/stubs/winspool/build.sh"
sh "$root/stubs/bekox30/build.sh"
dotnet build "$root/stubs/central" -v q -clp:NoSummary >/dev/null
dotnet build "$root/stubs/kbs" -v q -clp:NoSummary >/dev/null
dotnet build "$root/Albetro.LocalApi" -v q -clp:NoSummary >/dev/null
dotnet "$root/stubs/central/bin/Debug/net10.0/Albetro.CentralStandIn.dll" --urls "http://127.0.0.1:$central_port" \
  --Central:DataDirectory="$data/central" --Central:PairingCodes="${ALBETRO_PAIRING_CODES:-ALBETRO01=ABCDEFGHIJKLMNOP}" \
  >"$data/logs/central.log" 2>&1 &
pids+=($!)
dotnet "$root/stubs/kbs/bin/Debug/net10.0/Albetro.KbsStandIn.dll" --urls "http://127.0.0.1:$kbs_port" --Kbs:DataDirectory="$data/kbs" \
  >"$data/logs/kbs.log" 2>&1 &
pids+=($!)

# The server, with this machine's settings on top of appsettings.json.
export ALBETRO_DB_CONNECTION="Host=127.0.0.1;Port=$pg_port;Username=albetro;Database=albetro"
export LocalApi__HttpPort=$http_port LocalApi__LoopbackOnly=true
export Security__LocalApiTlsPort=${ALBETRO_TLS_PORT:-5181} Relay__Port=${ALBETRO_RELAY_PORT:-5189}
export Cloud__BaseUrl="http://127.0.0.1:$central_port" Kbs__JandarmaEndpoint="http://127.0.0.1:$kbs_port/KBS_Tesis_Servis/SrvShsYtkTml.svc"
export Cloud__CredentialDirectory="$data/secrets" Update__DataDirectory="$data/updates" Backup__Directory="$data/backups"
export DeviceInventory__RuntimeConfigurationPath="$data/terminal.json"
export BekoX30__NativeLibraryDirectory="$root/stubs/bekox30/bin"
export ALBETRO_SPOOL_DIRECTORY="$data/spool" LD_LIBRARY_PATH="$root/stubs/winspool/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export ALBETRO_DPAPI_DIRECTORY="$data/dpapi"
export Licensing__RequireActivationForNewBusiness=false
export Security__SupportAdminPassword="${ALBETRO_SUPPORT_ADMIN_PASSWORD:-YerelDestek-2026}"
dotnet "$root/Albetro.LocalApi/bin/Debug/net10.0/Albetro.LocalApi.dll" >"$data/logs/server.log" 2>&1 &
pids+=($!)

for _ in $(seq 1 120); do
  curl -fs "http://127.0.0.1:$http_port/health/ready" >/dev/null 2>&1 && break
  sleep 1
done
echo "Albetro çalışıyor: http://127.0.0.1:$http_port  (merkez: http://127.0.0.1:$central_port, KBS: http://127.0.0.1:$kbs_port, günlükler: $data/logs)"
wait -n "${pids[@]}" || true
