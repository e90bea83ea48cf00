#!/usr/bin/env bash
# Starts the program as a developer runs it: PostgreSQL (tools/postgres.sh, 127.0.0.1:5439), the
# stand-ins for the NBP exchange-rate API (stubs/Nbp, 127.0.0.1:5081) and the publisher's licence
# server (stubs/Publisher, 127.0.0.1:5082) and the KSeF system (stubs/KsefServer, 127.0.0.1:5083,
# the test environment the KSeF plugin's Ksef:* settings point at) and the VAT white list (stubs/WhiteList,
# 127.0.0.1:5084, Finance:WhiteListUrl, knowing the pairs of stubs/WhiteList/accounts.json) in the background, points the fiscal plugin at its own
# POSNET simulator on 127.0.0.1:6666 (Fiscal:SimulatorPort), builds, migrates and seeds every
# company database (--migrate), then runs the host in Development on http://127.0.0.1:5080.
# Ctrl+C stops the host and the stand-ins this script started.
# The first start seeds the administrator of PrileNix.Api/appsettings.Development.json (Seed:*).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
export ASPNETCORE_ENVIRONMENT=Development
export Nbp__BaseUrl=http://127.0.0.1:5081
export Publisher__Server=http://127.0.0.1:5082
export Finance__WhiteListUrl=http://127.0.0.1:5084
export Fiscal__SimulatorPort=${Fiscal__SimulatorPort:-6666}
export Ksef__Environment=test Ksef__ApiUrl=http://127.0.0.1:5083 Ksef__LighthouseUrl=http://127.0.0.1:5083/
LOGS=${PRILENIX_RUN_LOGS:-/tmp/prilenix-run}
mkdir -p "$LOGS"

tools/postgres.sh
tools/mail.sh

# The solution builds the host and lays out plugins/<id>/ for every plugin in the build.
dotnet build PrileNix.slnx -nologo -v q

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
STARTED=()
stop() { for pid in "${STARTED[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap stop EXIT
trap 'exit 130' INT TERM

start_stub() { # name port [stand-in arguments…]
  if listening "$2"; then echo "$1 stand-in already answers on 127.0.0.1:$2"; return; fi
  dotnet "stubs/$1/bin/Debug/net10.0/$1.StandIn.dll" --urls "http://127.0.0.1:$2" "${@:3}" >"$LOGS/$1.log" 2>&1 &
  STARTED+=("$!")
  for _ in $(seq 50); do listening "$2" && break; sleep 0.2; done
  echo "$1 stand-in on http://127.0.0.1:$2 (log $LOGS/$1.log)"
}
start_stub Nbp 5081
start_stub Publisher 5082
start_stub KsefServer 5083
start_stub WhiteList 5084 --AccountsFile=stubs/WhiteList/accounts.json

# Run from the project folder: it is the content root (appsettings*.json, ../plugins).
cd PrileNix.Api
HOST=bin/Debug/net10.0/PrileNix.Api.dll
dotnet "$HOST" --migrate
dotnet "$HOST" --urls http://127.0.0.1:5080 &
STARTED+=("$!")
wait "$!"
