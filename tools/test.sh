#!/usr/bin/env bash
# Builds the solution and runs every test; starts the PostgreSQL the tests need.
set -euo pipefail
cd "$(dirname "$0")/.."
tools/postgres.sh
dotnet build PrileNix.slnx -nologo -v q
dotnet test PrileNix.slnx --no-build -nologo
