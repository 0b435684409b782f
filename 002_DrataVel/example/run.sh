#!/usr/bin/env bash
# Starts the Launcher here against an update list on disk, end to end: it installs one part
# holding a stand-in client (a script named DrataVel.exe that says whether it got a launch pass),
# shows the news with its picture (a blank one) and starts that client.
# Usage: bash 002_DrataVel/example/run.sh [folder]   (a fresh temporary folder by default)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${1:-$(mktemp -d)}; mkdir -p "$work"; work=$(cd "$work" && pwd)
dotnet build -nologo -v q -o "$work/launcher" "$here/../src/Launcher/Launcher.csproj"

list="$work/list"
mkdir -p "$list/part"
printf '#!/bin/sh\nif [ -n "$DRATAVEL_LAUNCH_PASS" ]; then echo "DrataVel started with a launch pass"; else echo "DrataVel started without a pass"; fi\n' > "$list/part/DrataVel.exe"
chmod +x "$list/part/DrataVel.exe"
(cd "$list/part" && python3 -m zipfile -c ../core.zip DrataVel.exe)
echo 'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNgYAAAAAMAASsJTYQAAAAASUVORK5CYII=' | base64 -d > "$list/news.png"
sha() { sha256sum "$1" | cut -d' ' -f1; }
size() { stat -c %s "$1"; }
cat > "$list/list.json" <<JSON
{"version": "1.0", "bundles": [{"name": "core", "url": "core.zip", "size": $(size "$list/core.zip"), "sha256": "$(sha "$list/core.zip")",
  "files": [{"path": "DrataVel.exe", "size": $(size "$list/part/DrataVel.exe"), "sha256": "$(sha "$list/part/DrataVel.exe")"}]}]}
JSON
echo '{"items": [{"title": "Welcome", "text": "An example news item.", "image": "news.png"}]}' > "$list/news.json"
echo "{\"manifestUrl\": \"$list/list.json\"}" > "$work/launcher/launcher.json"

"$work/launcher/DrataVel.Launcher"
sleep 1   # the client prints after the Launcher has ended
