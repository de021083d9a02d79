#!/usr/bin/env bash
# The README's start: builds, starts the stand-ins (the cloud with its storage), then the viewer pointed at them
# (Data/StreamingAssets/viewer.config names the cloud: http://127.0.0.1:8600). Arguments go to the viewer
# (--frames N, fileToOpenUrl=..., ...). The stand-ins stop when the viewer ends. Data: example/cloud-data.
set -euo pipefail
cd "$(dirname "$0")/.."
data="$PWD/example/cloud-data"
mkdir -p "$data/storage"
dotnet build stubs/Cloud/Cloud.csproj -v q -nologo
dotnet build example/Viewer/Viewer.csproj -v q -nologo
dotnet build stubs/Service/Service.csproj -v q -nologo
(cd stubs/Cloud && { [ -d node_modules/s3rver ] || npm ci --no-audit --no-fund; })

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
start() { "$@" & pids+=($!); }

# the stand-ins, one a line
start node stubs/Cloud/storage.js "$data/storage" 8602 >"$data/storage.log" 2>&1	# its own output: node makes it non-blocking, a shared one the viewer's too
start mono stubs/Service/bin/Debug/Service.exe --viewer "$PWD/example/Viewer/bin/Debug/Viewer.exe"
start mono stubs/Cloud/bin/Debug/Cloud.exe --port 8600 --notifier-port 8601 --storage-port 8602 --data "$data"
sleep 2

mono example/Viewer/bin/Debug/Viewer.exe "$@"
