#!/usr/bin/env bash
# Builds every project and runs all tests under Mono, on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SolreLia.slnx
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test SolreLia.slnx --no-build "$@"
