#!/usr/bin/env bash
# Browser check of the customer portal, not run by tools/test.sh: starts the built host
# (dotnet build PrileNix.slnx first) with every plugin of plugins/ on 127.0.0.1:${PORT:-5180} with
# databases of its own, and the NBP, publisher and KSeF stand-ins on the ports after it; then
# tests/e2e/portal.js drives headless Chromium (/usr/bin/chromium, playwright-core from npm in /tmp).
# Screenshots go to /tmp/portal-*.png. Stops what it started and drops its databases.
# Printing:QuestPdf:License is set to Community here, as the operator sets it, so the document downloads.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
PORT=${PORT:-5180}
WORK=$(mktemp -d /tmp/pnx-e2e-portal.XXXX)
DB=pnx_e2e_portal
PG="Host=127.0.0.1;Port=5439;Username=prilenix;Password=prilenix"
[ -d /tmp/node_modules/playwright-core ] || (cd /tmp && npm install --no-save --no-audit --no-fund playwright-core >/dev/null)
"$ROOT/tools/postgres.sh"

drop() { for d in "$DB" "${DB}_sys"; do PGPASSWORD=prilenix psql -q -h 127.0.0.1 -p 5439 -U prilenix -d postgres -c "DROP DATABASE IF EXISTS \"$d\" WITH (FORCE)" >/dev/null; done; }
STARTED=()
stop() { for pid in "${STARTED[@]}"; do kill "$pid" 2>/dev/null || true; done; drop; }
trap stop EXIT
drop

stub() { # name port
  dotnet "$ROOT/stubs/$1/bin/Debug/net10.0/$1.StandIn.dll" --urls "http://127.0.0.1:$2" >"$WORK/$1.log" 2>&1 &
  STARTED+=("$!")
}
stub Nbp $((PORT + 1)); stub Publisher $((PORT + 2)); stub KsefServer $((PORT + 3))

export ASPNETCORE_ENVIRONMENT=Development
export ConnectionStrings__Default="$PG;Database=$DB" System__Database="${DB}_sys"
export Plugins__Path="$ROOT/plugins" Files__Root="$WORK/files" Serilog__WriteTo__1__Args__path="$WORK/logs/prilenix-.log"
export Nbp__BaseUrl=http://127.0.0.1:$((PORT + 1)) Publisher__Server=http://127.0.0.1:$((PORT + 2))
export Ksef__Environment=test Ksef__ApiUrl=http://127.0.0.1:$((PORT + 3)) Ksef__LighthouseUrl=http://127.0.0.1:$((PORT + 3))/
export Fiscal__SimulatorPort=$((PORT + 4)) Jobs__PollSeconds=1 Printing__QuestPdf__License=Community
cd "$ROOT/PrileNix.Api"
dotnet bin/Debug/net10.0/PrileNix.Api.dll --migrate >"$WORK/migrate.log" 2>&1
dotnet bin/Debug/net10.0/PrileNix.Api.dll --urls "http://127.0.0.1:$PORT" >"$WORK/host.log" 2>&1 &
STARTED+=("$!")
for _ in $(seq 120); do curl -sf "http://127.0.0.1:$PORT/health" >/dev/null && break; sleep 0.5; done
echo "host on http://127.0.0.1:$PORT (logs $WORK)"
NODE_PATH=/tmp/node_modules node "$ROOT/tests/e2e/portal.js" "http://127.0.0.1:$PORT"
