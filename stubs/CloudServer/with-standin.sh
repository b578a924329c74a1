#!/usr/bin/env bash
# Starts the stand-in cloud server, runs the given command with the app's traffic sent through it
# (HTTPS_PROXY) and its CA trusted (SSL_CERT_FILE), then stops the server.
# STANDIN_DATA names the server's data folder (default: stubs/CloudServer/data, not tracked).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data="${STANDIN_DATA:-$here/data}"
port="${STANDIN_PORT:-8765}"
mkdir -p "$data"
dotnet build "$here/CloudServer.csproj" -v q -nologo >/dev/null
dotnet "$here/bin/Debug/net10.0/CloudServer.dll" --contentRoot "$here" --DataDirectory "$data" --ProxyPort "$port" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
    curl -s "http://127.0.0.1:$port/standin/ping" >/dev/null 2>&1 && break
    sleep 0.2
done
export HTTPS_PROXY="http://127.0.0.1:$port" HTTP_PROXY="http://127.0.0.1:$port"
export https_proxy="$HTTPS_PROXY" http_proxy="$HTTP_PROXY" NO_PROXY="localhost,127.0.0.1" no_proxy="localhost,127.0.0.1"
export AVALONIA_TELEMETRY_OPTOUT=1
export SSL_CERT_FILE="$data/ca.pem" SSL_CERT_DIR="$data" STANDIN_URL="http://127.0.0.1:$port"
"$@"
