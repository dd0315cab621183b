#!/usr/bin/env bash
# Builds the client, its tests and the stub server, starts the stub server on the address the
# client's appsettings.json names, runs every test under Mono and Xvfb, and stops the server again.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build stubs/StubServer/StubServer.csproj -nologo -v q
dotnet build tests/BOMInventoryClient.Tests/BOMInventoryClient.Tests.csproj -nologo -v q
dotnet build stubs/BOMUpdater/BOMUpdater.csproj -nologo -v q

out=tests/BOMInventoryClient.Tests/bin/Debug/net48
# ApiClient__BaseUrl in the environment overrides the address for the tests and the server.
url=${ApiClient__BaseUrl:-$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["ApiClient"]["BaseUrl"])' "$out/appsettings.json")}
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

# A clean per-user profile (%LocalAppData% under Mono) for the session, cache and settings files.
profile=$(mktemp -d)
export XDG_DATA_HOME="$profile/data" XDG_CONFIG_HOME="$profile/config" MONO_IOMAP=all

dotnet stubs/StubServer/bin/Debug/net10.0/StubServer.dll --urls "$url" > "$profile/stub.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null; wait $stub 2>/dev/null; rm -rf "$profile"' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null "$url/" && break
  sleep 0.5
done
kill -0 $stub 2>/dev/null || { echo "the stub server did not start (is $url in use?)" >&2; exit 1; }

# HOME too: Mono keeps its file dialog's last folder in ~/.mono, and its thumbnail thread crashes
# the process when a dialog closes over a folder of images.
HOME="$profile" xvfb-run -a mono "$runner" "$out/BOMInventoryClient.Tests.dll" -noshadow "$@"
