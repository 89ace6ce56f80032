#!/usr/bin/env bash
# Starts the relay and central API stand-ins on free localhost ports, runs the example against
# them, then stops them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -v quiet -nologo
dotnet build stubs/RelayStub/RelayStub.csproj -v quiet -nologo
dotnet build stubs/CentralizedApiStub/CentralizedApiStub.csproj -v quiet -nologo

logs=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; wait' EXIT

port_of() {
    for _ in $(seq 1 100); do
        port=$(grep -oE 'localhost:[0-9]+' "$1" | head -1 | cut -d: -f2 || true)
        if [ -n "$port" ]; then echo "$port"; return; fi
        sleep 0.2
    done
    echo "A stand-in did not start; see $1" >&2
    exit 1
}

dotnet stubs/RelayStub/bin/Debug/net10.0/RelayStub.dll > "$logs/relay.log" 2>&1 &
relay_port=$(port_of "$logs/relay.log")
dotnet stubs/CentralizedApiStub/bin/Debug/net10.0/CentralizedApiStub.dll --relay "localhost:$relay_port" > "$logs/api.log" 2>&1 &
api_port=$(port_of "$logs/api.log")

cd example/bin/Debug/net10.0
dotnet Example.dll "localhost:$api_port"
