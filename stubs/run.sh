#!/usr/bin/env bash
# Runs COMMAND... with the stand-ins started on 127.0.0.1: Azurite (Azure Blob Storage) on port 10000 and
# the TrackOnline API stand-in on port 5080 (API key "local-api-key", external source "external").
# Stops both by their process ids and exits with the command's status.
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
[ -x "$stubs/node_modules/.bin/azurite-blob" ] || (cd "$stubs" && npm ci --no-audit --no-fund >/dev/null) || exit 1
dotnet build "$stubs/TrackOnlineApi" -v q -nologo -o "$stubs/TrackOnlineApi/bin/run" >/dev/null || exit 1
data=$(mktemp -d)
"$stubs/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$data" --skipApiVersionCheck >"$data/azurite.log" 2>&1 &
azurite=$!
dotnet "$stubs/TrackOnlineApi/bin/run/TrackOnlineApi.dll" --urls http://127.0.0.1:5080 --ApiKeys local-api-key --ExternalSources external --Logging:LogLevel:Default=Warning &
api=$!
stop() { kill "$azurite" "$api" 2>/dev/null; wait "$azurite" "$api" 2>/dev/null; rm -rf "$data"; }
trap stop EXIT
for port in 10000 5080; do
  for i in $(seq 60); do
    curl -s -o /dev/null "http://127.0.0.1:$port/" && break
    [ "$i" = 60 ] && { echo "nothing answers on port $port" >&2; exit 1; }
    sleep 1
  done
done
"$@"
