#!/usr/bin/env bash
# The start: builds, starts the stand-in servers on 127.0.0.1:5080 (TS PIoT on https://localhost:51401), runs the
# example host under mono with the run config examples/Host/host.config and a script of host actions (a file, or
# stdin), then stops the servers.  Usage: examples/run.sh [host options] [script]
# SERVERS_LOG=<file>: the servers append one line per request (method, path, status) to that file.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cfg="${CONFIGURATION:-Debug}"
dotnet build "$root/Get.Front.SoldaFen.sln" -c "$cfg" -nologo -v q >&2
coproc SERVERS { exec dotnet "$root/stubs/Servers/bin/$cfg/net10.0/Servers.dll" --port 5080 ${SERVERS_LOG:+--log "$SERVERS_LOG"}; }
trap 'kill "$SERVERS_PID" 2>/dev/null || true' EXIT
read -r ready <&"${SERVERS[0]}"
[ "$ready" = "ready" ] || { echo "the stand-in servers did not start" >&2; exit 1; }
MONO_IOMAP=all mono "$root/examples/Host/bin/$cfg/net48/Host.exe" "$@"
