#!/usr/bin/env bash
# Builds the launcher into install/ and starts it against the update server stand-in, a static web
# server over stubs/server on 127.0.0.1:8765.  Without a display the windows go to Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
python3 -m http.server 8765 -b 127.0.0.1 -d stubs/server 2>/dev/null &
trap "kill $!" EXIT
sleep 1
# a self-update goes on in bootstrap-clone after the launcher ends: wait for it too
run='mono install/bootstrap/Bootstrap.exe; while pgrep -f "bootstrap-clon[e]/Bootstrap.exe" >/dev/null; do sleep 1; done'
if [ -n "$DISPLAY" ]; then bash -c "$run"; else xvfb-run -a bash -c "$run"; fi
