#!/usr/bin/env bash
# Builds everything, then runs every test inside the network namespace rs-test, so that what the
# tests send to this machine's non-loopback address stays inside that namespace.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/CommonClient.Tests/CommonClient.Tests.csproj

if ! command -v ip >/dev/null; then
    apt-get update && apt-get install -y iproute2
fi
if ! ip netns list | grep -qw rs-test; then
    ip netns add rs-test
fi
ip netns exec rs-test ip link set lo up
if ! ip netns exec rs-test ip link show rs-veth0 >/dev/null 2>&1; then
    ip netns exec rs-test ip link add rs-veth0 type veth peer name rs-veth1
    ip netns exec rs-test ip addr add 10.9.0.1/24 dev rs-veth0
fi
ip netns exec rs-test ip link set rs-veth0 up
ip netns exec rs-test ip link set rs-veth1 up

ip netns exec rs-test dotnet test tests/CommonClient.Tests/CommonClient.Tests.csproj --no-build "$@"
