#!/bin/bash
# Builds the launcher, lays out a game folder (Launcher.exe, the Wow.exe stand-in, launcher.ini pointing at
# this machine), serves stubs/sample with the update server stand-in and runs the launcher in the folder.
# Usage: stubs/start.sh [launcher arguments]; GAME (default /tmp/drareria-game) and PORT (default 8443) may be set.
set -e
stubs=$(cd "$(dirname "$0")" && pwd); game=${GAME:-/tmp/drareria-game}; port=${PORT:-8443}
dotnet build "$stubs/../src" -nologo -v q
mkdir -p "$game"; cp "$stubs/../src/bin/Debug/net48/Launcher.exe" "$stubs/Wow.exe" "$game/"
printf 'update_url=https://localhost:%s/manifest.json\r\n' "$port" > "$game/launcher.ini"
python3 "$stubs/server.py" "$port" "$stubs/sample" 2> "$game/server.log" & server=$!
trap 'kill $server' EXIT
until python3 -c "import socket; socket.create_connection(('localhost', $port))" 2>/dev/null; do kill -0 $server; sleep 0.2; done
cd "$game"; code=0
if [ -n "$DISPLAY" ]; then mono Launcher.exe "$@" || code=$?; else xvfb-run -a mono Launcher.exe "$@" || code=$?; fi
echo "launcher exit code $code; game folder: $game"
exit $code
