#!/usr/bin/env bash
# Stand-in for the release server. Usage: stubs/release.sh DIR VERSION PORT
# Publishes the installer stand-in (installer.cs, padded to 120,000 bytes) into DIR as
# Calcium-AI-Setup-VERSION.exe with its manifest.json, then serves DIR on 127.0.0.1:PORT.
set -e
dir=$1 version=$2 port=$3 name=Calcium-AI-Setup-$2.exe
mkdir -p "$dir"
mcs -nologo -out:"$dir/$name" "$(dirname "$0")/installer.cs"
truncate -s 120000 "$dir/$name"
printf '{"version":"%s","name":"%s","size":%d,"sha256":"%s"}\n' "$version" "$name" "$(stat -c %s "$dir/$name")" "$(sha256sum "$dir/$name" | cut -d " " -f 1)" > "$dir/manifest.json"
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir" "$port"
