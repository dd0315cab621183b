#!/usr/bin/env bash
# Builds and starts the stub server and the client; the server stops when the client exits.
# The client runs on the current display, or under Xvfb where there is none. Arguments go to the
# stub server (e.g. --Stub:Release:Version=9.9.0 to be offered an update).
set -euo pipefail
cd "$(dirname "$0")"

out=src/bin/Debug/net48
dotnet build stubs/StubServer/StubServer.csproj -nologo -v q
dotnet build src/BOMInventoryClient.csproj -nologo -v q
# The updater stand-in goes beside the program, where UpdateService looks for it.
dotnet build stubs/BOMUpdater/BOMUpdater.csproj -nologo -v q -o "$out"

url=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["ApiClient"]["BaseUrl"])' "$out/appsettings.json")
log="${TMPDIR:-/tmp}/bom-stub.log"
dotnet stubs/StubServer/bin/Debug/net10.0/StubServer.dll --urls "$url" "$@" > "$log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null "$url/" && break
  sleep 0.5
done

export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono "$out/BOMInventoryClient.exe"
else
  xvfb-run -a mono "$out/BOMInventoryClient.exe"
fi
