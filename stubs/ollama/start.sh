#!/usr/bin/env bash
# Starts the Ollama stand-in (stubs/ollama/server.py) in the background on $OLLAMA_HOST
# (default 127.0.0.1:11434), waits until it answers /api/version, and returns.
# Does nothing if something already answers there.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
ADDR="${OLLAMA_HOST:-127.0.0.1:11434}"
ADDR="${ADDR#http://}"
[[ "$ADDR" == *:* ]] || ADDR="$ADDR:11434"
URL="http://${ADDR/0.0.0.0/127.0.0.1}/api/version"
answers() { python3 -c "import urllib.request,sys; urllib.request.urlopen(sys.argv[1], timeout=1)" "$URL" >/dev/null 2>&1; }
answers && exit 0
mkdir -p "$ROOT/.state/ollama"
OLLAMA_HOST="$ADDR" nohup python3 "$HERE/server.py" >>"$ROOT/.state/ollama/server.log" 2>&1 &
echo $! >"$ROOT/.state/ollama/server.pid"
for _ in $(seq 1 50); do
  answers && exit 0
  sleep 0.2
done
echo "Ollama stand-in did not answer at $URL" >&2
exit 1
