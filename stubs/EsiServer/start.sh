#!/usr/bin/env bash
# Starts the local ESI server (stand-in for the product's key and policy server) on https://localhost:${ESI_PORT:-8443}/cp/
# after putting its CA into the machine's trust store, so that the app's certificate checks pass unchanged.
# Settings: ESI_DATA_DIR (state and CA, default ./esi-data), ESI_CA_DIR, ESI_PORT, ESI_CRL_PORT (default ESI_PORT+1), ESI_POLICIES.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export ESI_DATA_DIR="$(realpath -m "${ESI_DATA_DIR:-esi-data}")"
"$here/trust-ca.sh"
exec dotnet run --project "$here/EsiServer.csproj" -v q
