#!/usr/bin/env bash
# Makes the local ESI server's CA (in ESI_CA_DIR, else ESI_DATA_DIR, else ./esi-data) and puts it into the
# machine's trust store (as root), so that the app's certificate checks pass unchanged against the server.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
if ! command -v update-ca-certificates >/dev/null; then
  apt-get update && apt-get install -y ca-certificates
fi
ca="$(dotnet run --project "$here/EsiServer.csproj" -v q -- --export-ca | tail -n 1)"
cp "$ca" /usr/local/share/ca-certificates/esi-local-ca.crt
update-ca-certificates >/dev/null
