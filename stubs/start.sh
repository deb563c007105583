#!/usr/bin/env bash
# Starts the overlay live on this machine as its owner program starts it, with stand-ins for what
# Linux lacks: Xvfb as the screen (when there is no DISPLAY), libwin32stub.so for Windows, and
# StandIn.cs as the owner program and as a game. RUN_DIR (default /tmp/overlay-live) gets the run;
# OVERLAY_BIN names an already built output folder instead of building src/.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd); run=${RUN_DIR:-/tmp/overlay-live}; bin=${OVERLAY_BIN:-}
if [ -z "$bin" ]; then dotnet build "$root/src" -c Release -nologo -v q >/dev/null; bin=$root/src/bin/Release/net48; fi
mkdir -p "$run/steamapps/common/SomeGame"; cp -r "$bin/." "$run/"; cp "$root/stubs/TriggerPulseOverlay.exe.config" "$run/"
gcc -shared -fPIC -O2 -o "$run/libwin32stub.so" "$root/stubs/win32.c" -lX11 -lXRes /usr/lib/libgdiplus.so
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:"$run/TriggerPulse.exe" "$root/stubs/StandIn.cs"
cp "$run/TriggerPulse.exe" "$run/steamapps/common/SomeGame/game.exe"
if [ -z "${DISPLAY:-}" ]; then Xvfb :99 -screen 0 1920x1080x24 -dpi 96 >/dev/null 2>&1 & export DISPLAY=:99; sleep 1; fi
cd "$run"
mono TriggerPulse.exe >/dev/null 2>&1 & owner=$!
mono steamapps/common/SomeGame/game.exe >/dev/null 2>&1 & game=$!
game_window=$(xdotool search --sync --name '^game\.exe$' | head -n 1); xdotool search --sync --name '^TriggerPulse\.exe$' >/dev/null
# The owner writes its state once it runs: a file older than the owner's process counts as stale.
echo '{"enabled":true,"output_active":true,"connected":true,"selected_profile":2}' > runtime-state.json
xdotool windowfocus "$game_window"
mono TriggerPulseOverlay.exe --owner-pid "$owner" >/dev/null 2>&1 & overlay=$!
echo "DISPLAY=$DISPLAY diagnostics=$run/overlay-state.json"
echo "owner=$owner game=$game overlay=$overlay"
