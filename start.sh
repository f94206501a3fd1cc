#!/usr/bin/env bash
# Builds the program, starts the list and Steam stand-ins from stubs/, and runs the program under
# Mono against them. Usage: ./start.sh [MANIFEST.json]  (stubs/manifest.json by default)
set -e
manifest="$(realpath "${1:-$(dirname "$0")/stubs/manifest.json}")"
cd "$(dirname "$0")"
dotnet build src -v q -nologo
port=8346
bash stubs/list-server.sh "$manifest" "$port" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
echo "Steam stand-in folder: $(bash stubs/steam.sh)"
sleep 1
SYNETRA_MANIFEST_URL="http://127.0.0.1:$port/api/steam-favorites" mono src/bin/Debug/net48/SynetraFavorites.exe
