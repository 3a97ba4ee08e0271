#!/bin/bash
# Builds the program and starts it the way a user runs it, beside the stand-ins of stubs/: on the
# current X display or a new Xvfb, with the Windows stand-in reading input events from a FIFO, the
# emulator with bridge debugging on at 127.0.0.1:5555, and the game in the foreground.
# Usage: bash start.sh [--log]
set -e
cd "$(dirname "$0")"
bash build.sh
run=$(mktemp -d)
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:9
    Xvfb :9 -screen 0 1280x800x24 > /dev/null 2>&1 &
    sleep 1
fi
mkfifo "$run/input"
rm -rf stubs/emulator/adb-state
stubs/emulator/dnplayer 5555 &
emulator=$!
WIN32_INPUT="$run/input" LD_LIBRARY_PATH=build/stubs mono build/bin/PcControls.exe "$@" &
program=$!
trap 'kill $program $emulator $(jobs -p) 2> /dev/null; pkill -f "socat TCP-LISTEN:2731" || true' EXIT
cat <<END
Emulator process: $emulator. Input events go to $run/input, one a line (see stubs/win32.c), e.g.
  echo "front $emulator 0 0 800 600" > $run/input      # the emulator's window in front
  echo "key 0x57 down" > $run/input; echo "move 5 -3" > $run/input
The game runs here: type 1 (match starts), 0 (match ends) or drop (link lost); Ctrl+C stops all.
END
python3 stubs/game.py
