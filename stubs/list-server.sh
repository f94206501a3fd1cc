#!/usr/bin/env bash
# Stand-in for the SYNETRA list server: serves the manifest JSON file given by path at
# http://127.0.0.1:PORT/api/steam-favorites (PORT is the second argument, 8346 by default).
set -e
manifest="${1:?usage: list-server.sh MANIFEST.json [PORT]}"
root="$(mktemp -d)"
trap 'rm -rf "$root"' EXIT
mkdir "$root/api"
cp "$manifest" "$root/api/steam-favorites"
python3 -m http.server --bind 127.0.0.1 --directory "$root" "${2:-8346}" &
# A TERM from the start command ends the server; the EXIT trap then removes the temp folder.
trap 'kill $!' TERM INT
wait
