#!/usr/bin/env bash
# Runs the example on a file against stubs/GcsServer: bash start.sh <file> <id> <tenant> <folder>
# The server listens on 127.0.0.1:${GCS_PORT:-4443}; the service-account key is made here for this run only.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${GCS_PORT:-4443}
dotnet build "$root/stubs/GcsServer" -o "$root/stubs/GcsServer/bin/start" -v q -nologo >/dev/null
dotnet build "$root/example" -v q -nologo >/dev/null
dotnet "$root/stubs/GcsServer/bin/start/GcsServer.dll" "$port" >/dev/null &
server=$!
key=$(mktemp)
trap 'kill $server; rm -f "$key"' EXIT
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$key" 2>/dev/null
export STORAGE_EMULATOR_HOST="127.0.0.1:$port"
export GcpStorageConfiguration__CredentialParameters__private_key="$(cat "$key")"
until curl -s "http://127.0.0.1:$port/" >/dev/null; do sleep 0.2; done
dotnet run --no-build --project "$root/example" -- "$@"
