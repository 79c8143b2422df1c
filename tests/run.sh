#!/usr/bin/env bash
# Builds and runs the tests against moto_server, the S3 stand-in, started on a free local port and
# stopped by its pid when the tests end. Exits with the tests' status.
set -u
command -v moto_server >/dev/null || { echo "moto_server (Python moto with Flask) is not installed" >&2; exit 1; }
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
moto_server -p "$port" >/dev/null 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null' EXIT
for i in $(seq 50); do curl -s "http://127.0.0.1:$port" >/dev/null && break; sleep 0.2; done
S3_ENDPOINT="http://127.0.0.1:$port" dotnet test "$(dirname "$0")"
