#!/usr/bin/env bash
# Builds every project and runs all tests under Mono, on a virtual display, against the stand-in
# server (stubs/Server) started here with a fresh data folder.
set -euo pipefail
export MSBUILDDISABLENODEREUSE=1
cd "$(dirname "$0")"
dotnet build SolreLia.slnx
data=$(mktemp -d /tmp/solrelia-standin.XXXXXX)
pid=$(stubs/start-server.sh "$data" 5181 2581)
trap 'kill "$pid" 2>/dev/null || true' EXIT
export SOLRELIA_API_URL=http://127.0.0.1:5181 SOLRELIA_UPDATES_URL=http://127.0.0.1:5181
export SOLRELIA_SMTP_HOST=localhost SOLRELIA_SMTP_PORT=2581 SOLRELIA_STANDIN_DATA="$data"
# -noreset: under Mono a first display connection is opened and closed just before WinForms opens
# its own; without it Xvfb resets when that first client leaves and now and then refuses WinForms'
# connection ("Could not open display").
xvfb-run -a -s "-screen 0 1280x800x24 -noreset" dotnet test SolreLia.slnx --no-build "$@"
