#!/usr/bin/env bash
# The one command that builds the whole solution and runs the tests. It installs what a new
# machine lacks, starts PostgreSQL and the stand-ins under stubs/, then builds and tests.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
bash scripts/start-postgres.sh
# The document vision worker stand-in hands OCR on to tesseract with English and Simplified Chinese.
langs=$(tesseract --list-langs 2>/dev/null || true)
if ! grep -qx eng <<<"$langs" || ! grep -qx chi_sim <<<"$langs"; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq tesseract-ocr tesseract-ocr-eng tesseract-ocr-chi-sim >/dev/null
fi
# Redis (the opt-in cache of 002) is Debian's redis-server on 127.0.0.1:6379, for its test.
command -v redis-server >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null; }
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no --daemonize yes >/dev/null
# The Piper stand-in hands speech to espeak-ng; the Ollama stand-in transcribes audio with pocketsphinx.
command -v espeak-ng >/dev/null && command -v pocketsphinx_continuous >/dev/null && [ -d /usr/share/pocketsphinx/model/en-us ] || {
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq espeak-ng pocketsphinx pocketsphinx-en-us >/dev/null; }
# Stand-in executables (wsl, nvidia-smi ...) go first on PATH.
for d in stubs/*/bin; do [ -d "$d" ] && ! ls "$d"/../*.csproj >/dev/null 2>&1 && export PATH="$ROOT/$d:$PATH"; done
# Stand-in servers: each stubs/<name>/start.sh starts its server in the background and waits for it.
for s in stubs/*/start.sh; do [ -f "$s" ] && bash "$s"; done
dotnet build Sydario.slnx -nologo -v q -clp:ErrorsOnly
# Minimal console output names each failed test with its message.
out=$(mktemp)
set +e
dotnet test tests/Sydario.Tests/Sydario.Tests.csproj --no-build -nologo -v q --logger "console;verbosity=minimal" "$@" | tee "$out"
rc=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/Tests: \2 passed, \1 failed/p' "$out" | tail -n 1
exit "$rc"
