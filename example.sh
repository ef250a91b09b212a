#!/usr/bin/env bash
# Runs the example program against the USB dongle stand-in (stubs/serial.js behind a socat
# pseudo-terminal), then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
command -v socat >/dev/null || { apt-get update -qq && apt-get install -y -qq socat; }
port=/tmp/prila-example-dongle
socat pty,raw,echo=0,link=$port EXEC:"node $PWD/stubs/serial.js dongle" 2>/dev/null &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -e $port ] && break; sleep 0.1; done
dotnet run --project example -- $port
