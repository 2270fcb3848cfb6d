#!/usr/bin/env bash
# Runs the example end to end against the chip stand-in over a socat pseudo-terminal pair:
#   examples/run-example.sh [FIRMWARE [KEY.pem]]
# Starts socat and the stand-in, runs the example with the arguments, and stops both.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/ISP.slnx" -v q -nologo >/dev/null
link=$(mktemp -d)
socat pty,raw,echo=0,link="$link/A" pty,raw,echo=0,link="$link/B" &
socat_pid=$!
trap 'kill $chip_pid $socat_pid 2>/dev/null || true; rm -rf "$link"' EXIT
chip_pid=
for _ in $(seq 50); do [ -e "$link/B" ] && break; sleep 0.1; done
dotnet "$root/stubs/ChipStandIn/bin/Debug/net10.0/ChipStandIn.dll" "$link/B" &
chip_pid=$!
sleep 1
dotnet "$root/examples/ISPExample/bin/Debug/net10.0/ISPExample.dll" "$link/A" "$@"
