#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests (as root) inside a network namespace of their
# own: loopback plus a veth pair whose one end is 192.168.213.1/24 with multicast routed to it. Nothing a
# test starts can reach another host. HOME and XDG_CONFIG_HOME (%AppData% on Linux) point at a fresh folder.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

dotnet build "$root/src/CameraViewer.csproj" -nologo -v q
dotnet build "$root/tests/CameraViewer.Tests/CameraViewer.Tests.csproj" -nologo -v q

ns="cvtest$$"
home=$(mktemp -d)
mkdir -p "$home/.config"
cleanup() { ip netns del "$ns" 2>/dev/null || true; rm -rf "$home"; }
trap cleanup EXIT

ip netns add "$ns"
ip -n "$ns" link set lo up
ip -n "$ns" link add veth0 type veth peer name veth1
ip -n "$ns" addr add 192.168.213.1/24 dev veth0
ip -n "$ns" link set veth0 up
ip -n "$ns" link set veth1 up
ip -n "$ns" route add 224.0.0.0/4 dev veth0

ip netns exec "$ns" env HOME="$home" XDG_CONFIG_HOME="$home/.config" DOTNET_CLI_HOME="$home" \
    NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 \
    dotnet test "$root/tests/CameraViewer.Tests/CameraViewer.Tests.csproj" --no-build -nologo "$@"
