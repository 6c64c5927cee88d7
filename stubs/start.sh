#!/usr/bin/env bash
# Runs ZalreTia once, with the settings of App.config, against the stand-ins in stubs/: the
# PostgreSQL source database with the custom queries beside its schema, and the CyviTro stand-in.
#   bash stubs/start.sh          calls by id and agent events
#   bash stubs/start.sh bydate   calls by date with agent segments, and agent events
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/postgres/setup.sh
dotnet build stubs/StandIns -v q -nologo
dotnet build src/ZalreTia -v q -nologo
run=$(mktemp -d)
cp -r src/ZalreTia/bin/Debug/net10.0/. stubs/postgres/{agentEvents,calls,callsMinID}.sql $run/
[ "${1:-}" != bydate ] || cp stubs/postgres/{callsbyDate,callsByDateAgent}.sql $run/
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll cyvitro 5080 importer@example.com cyvitro demo &
trap 'kill $(jobs -p); rm -r $run' EXIT
sleep 2
dotnet $run/ZalreTia.dll
