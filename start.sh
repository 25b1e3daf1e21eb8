#!/usr/bin/env bash
# Builds and starts SolreLia under Mono. Without a DISPLAY it starts a virtual one (Xvfb :7) with
# a system tray (trayer) for the tray icon.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SolreLia.slnx >/dev/null
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:7
    Xvfb :7 -screen 0 1280x800x24 >/dev/null 2>&1 &
    sleep 1
fi
pgrep -x trayer >/dev/null || { trayer --edge bottom >/dev/null 2>&1 & sleep 1; }
cd src/bin/Debug/net48
exec mono SolreLia.exe
