#!/usr/bin/env bash
# Stands in for the patch server's manifest tooling: writes DIR/manifest.txt for every file below
# DIR ("version V", then "file <sha256> <size> <relpath>" per file, then "del <path>" for each
# further argument). Serve DIR afterwards with: python3 -m http.server --bind 127.0.0.1 PORT
# Usage: stubs/make-manifest.sh DIR VERSION [DEL-PATH...]
set -euo pipefail
cd "$1"
m="version $2"
while IFS= read -r f; do
  m+=$'\n'"file $(sha256sum "$f" | cut -d' ' -f1) $(stat -c %s "$f") $f"
done < <(find . -type f ! -path ./manifest.txt -printf '%P\n' | sort)
shift 2
for d in "$@"; do m+=$'\n'"del $d"; done
printf '%s\n' "$m" > manifest.txt
