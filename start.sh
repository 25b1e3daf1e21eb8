#!/usr/bin/env bash
# Builds everything, starts the stand-in server (stubs/Server, data in ./stand-in-data) and then
# SolreLia under Mono, pointed at it. Without a DISPLAY it starts a virtual one (Xvfb :7); a system
# tray (trayer) is started for the tray icon.
#   ./start.sh                      SolreLia alone
#   ./start.sh lmu|iracing [input]  SolreLia inside the sim stand-in playing the input (default:
#                                   stubs/SimPlayer/sample-session.json), which makes the memory maps
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
dotnet build SolreLia.slnx >/dev/null
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:7
    Xvfb :7 -screen 0 1280x800x24 >/dev/null 2>&1 &
    sleep 1
fi
pgrep -x trayer >/dev/null || { trayer --edge bottom >/dev/null 2>&1 & sleep 1; }
data=${SOLRELIA_STANDIN_DATA:-$root/stand-in-data}
pid=$(stubs/start-server.sh "$data" 5080 2587)
trap 'kill "$pid" 2>/dev/null || true' EXIT
export SOLRELIA_API_URL=http://127.0.0.1:5080 SOLRELIA_UPDATES_URL=http://127.0.0.1:5080
export SOLRELIA_SMTP_HOST=localhost SOLRELIA_SMTP_PORT=2587
# Stand-ins for the Windows programs SolreLia starts: explorer.exe, cmd.exe (and ffmpeg).
export PATH="$root/stubs/bin:$PATH"
app=$root/src/bin/Debug/net48/SolreLia.exe
case "${1:-}" in
    lmu|iracing) mono "$root/stubs/SimPlayer/bin/Debug/net48/SimPlayer.exe" "$1" \
                     "$(realpath "${2:-$root/stubs/SimPlayer/sample-session.json}")" "$app" ;;
    *) mono "$app" ;;
esac
