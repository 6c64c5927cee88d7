#!/usr/bin/env bash
# Runs ZalreTia once, with the settings of App.config, against the stand-ins in stubs/: the
# PostgreSQL source database with the custom queries beside its schema, and the CyviTro stand-in.
#   bash stubs/start.sh          calls by id and agent events
#   bash stubs/start.sh bydate   calls by date with agent segments, and agent events
#   bash stubs/start.sh genesis  sourceKind GenesisApi: the websupervisor stand-in's trackers, with
#                                rows of the last two days
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/postgres/setup.sh
dotnet build stubs/StandIns -v q -nologo
dotnet build src/ZalreTia -v q -nologo
run=$(mktemp -d)
cp -r src/ZalreTia/bin/Debug/net10.0/. stubs/postgres/{agentEvents,calls,callsMinID}.sql $run/
[ "${1:-}" != bydate ] || cp stubs/postgres/{callsbyDate,callsByDateAgent}.sql $run/
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll cyvitro 5080 importer@example.com cyvitro demo &
if [ "${1:-}" = genesis ]; then
    sed -i -e 's/key="sourceKind" value="[^"]*"/key="sourceKind" value="GenesisApi"/' \
        -e 's/key="delay" value="[^"]*"/key="delay" value="0"/' $run/ZalreTia.dll.config
    stamp() { date -d "$1" +%FT%T; }
    cat > $run/rows.json <<JSON
{"callTracker": [{"callId": 1, "stamp": "$(stamp '-2 days')", "clientNumber": 1001, "talk": 60},
                 {"callId": 2, "stamp": "$(stamp '-1 day')", "clientNumber": 1002, "talk": 0}],
 "agentTracker": [{"name": "agent1", "stamp": "$(stamp '-2 days')", "type": 1},
                  {"name": "agent1", "stamp": "$(stamp '-1 day')", "type": 4}]}
JSON
    dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll websupervisor 5090 zalretia websupervisor $run/rows.json &
fi
trap 'kill $(jobs -p); rm -r $run' EXIT
sleep 2
dotnet $run/ZalreTia.dll
