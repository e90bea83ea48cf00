#!/usr/bin/env bash
# Builds the solution and runs every test; starts the PostgreSQL and the mail servers (dovecot, postfix)
# and installs the font the tests need.
set -euo pipefail
cd "$(dirname "$0")/.."
tools/postgres.sh
tools/mail.sh
# The print engine's font (the QuestPDF stand-in falls back to DejaVu Sans without it).
[ -d /usr/share/fonts/truetype/lato ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq fonts-lato >/dev/null; }
dotnet build PrileNix.slnx -nologo -v q
dotnet test PrileNix.slnx --no-build -nologo
