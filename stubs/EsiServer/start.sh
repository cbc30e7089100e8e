#!/usr/bin/env bash
# Starts the local ESI server (stand-in for the product's key and policy server) on https://localhost:${ESI_PORT:-8443}/cp/
# after putting its CA into the machine's trust store, so that the app's certificate checks pass unchanged.
# Settings: ESI_DATA_DIR (state and CA, default ./esi-data), ESI_CA_DIR, ESI_PORT, ESI_CRL_PORT (default ESI_PORT+1), ESI_POLICIES.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export ESI_DATA_DIR="$(realpath -m "${ESI_DATA_DIR:-esi-data}")"
dotnet build "$here/EsiServer.csproj" -o "$ESI_DATA_DIR/bin" >/dev/null
ca="$(dotnet "$ESI_DATA_DIR/bin/EsiServer.dll" --export-ca)"
if ! command -v update-ca-certificates >/dev/null; then
  apt-get update && apt-get install -y ca-certificates
fi
cp "$ca" /usr/local/share/ca-certificates/esi-local-ca.crt
update-ca-certificates >/dev/null
exec dotnet "$ESI_DATA_DIR/bin/EsiServer.dll"
