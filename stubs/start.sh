#!/usr/bin/env bash
# Runs ZalreTia once, with the settings of App.config, against the stand-ins in stubs/: the
# PostgreSQL source database with the custom queries beside its schema, and the CyviTro stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/postgres/setup.sh
dotnet build stubs/StandIns -v q -nologo
dotnet build src/ZalreTia -v q -nologo
out=src/ZalreTia/bin/Debug/net10.0
cp src/ZalreTia/App.config $out/ZalreTia.dll.config
rm -f $out/*.sql
cp stubs/postgres/{agentEvents,calls,callsMinID}.sql $out/
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll cyvitro 5080 importer@example.com cyvitro demo &
trap 'kill $(jobs -p)' EXIT
sleep 2
dotnet $out/ZalreTia.dll
