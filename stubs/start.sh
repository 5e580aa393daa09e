#!/usr/bin/env bash
# Starts the stand-ins for runs in the current directory: builds them when missing (build.sh), gives Mono
# its drive C: here (C:\RemotePrograms links to C:/RemotePrograms, the path Mono's Process.Start looks at),
# and starts the backend stand-in with its seats at $PCROOMMGR_SERVER_BASE unless one answers there.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
[ -f "$stubs/out/downloads/MoonlightSetup.exe" ] || bash "$stubs/build.sh"
mkdir -p C:/RemotePrograms
[ -e 'C:\RemotePrograms' ] || ln -s C:/RemotePrograms 'C:\RemotePrograms'
export PCROOMMGR_SERVER_BASE=${PCROOMMGR_SERVER_BASE:-http://127.0.0.1:3000}
if ! curl -sf "$PCROOMMGR_SERVER_BASE/downloads/manifest.json" >/dev/null; then
  setsid python3 "$stubs/backend.py" >backend.log 2>&1 </dev/null &
  echo $! >backend.pid
  for _ in $(seq 50); do
    curl -sf "$PCROOMMGR_SERVER_BASE/downloads/manifest.json" >/dev/null && exit 0
    sleep 0.2
  done
  echo "backend stand-in did not start; see backend.log" >&2
  exit 1
fi
