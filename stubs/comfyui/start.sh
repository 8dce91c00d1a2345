#!/usr/bin/env bash
# Starts the ComfyUI stand-in (stubs/comfyui/server.py) in the background on $COMFYUI_LISTEN
# (default 127.0.0.1:8188), waits until it answers /system_stats, and returns. Does nothing if
# something already answers there. Its install folder ($COMFYUI_DIR, default <repo>/.state/comfyui)
# gets input/, output/ and, as a runtime pack ships, a sydario-start.cmd that starts it again
# (the program runs that script through cmd.exe when nothing listens on 8188).
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
ADDR="${COMFYUI_LISTEN:-127.0.0.1:8188}"
DIR="${COMFYUI_DIR:-$ROOT/.state/comfyui}"
URL="http://$ADDR/system_stats"
mkdir -p "$DIR/input" "$DIR/output"
printf 'exec bash "%s"\n' "$HERE/start.sh" >"$DIR/sydario-start.cmd"
answers() { python3 -c "import urllib.request,sys; urllib.request.urlopen(sys.argv[1], timeout=1)" "$URL" >/dev/null 2>&1; }
answers && exit 0
COMFYUI_LISTEN="$ADDR" COMFYUI_DIR="$DIR" nohup python3 "$HERE/server.py" >>"$DIR/server.log" 2>&1 &
echo $! >"$DIR/server.pid"
for _ in $(seq 1 50); do
  answers && exit 0
  sleep 0.2
done
echo "ComfyUI stand-in did not answer at $URL" >&2
exit 1
