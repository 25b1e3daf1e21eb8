#!/usr/bin/env bash
# Starts the stand-in server (stubs/Server) in the background and waits until it answers.
#   stubs/start-server.sh DATA_DIR HTTP_PORT SMTP_PORT     (prints the server's pid)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data=$1 http=$2 smtp=$3
bash "$here/Server/make-cert.sh" "$here/Server/certs"
mkdir -p "$data"
OPENSSL_CONF="$here/Server/openssl-tls1.cnf" dotnet "$here/Server/bin/Debug/net10.0/StandInServer.dll" \
    --data "$data" --http-port "$http" --smtp-port "$smtp" \
    --cert "$here/Server/certs/localhost.pfx" --installer "$here/Installer/bin/Debug/net48/SolreLia_Setup.exe" \
    >"$data/server.log" 2>&1 &
pid=$!
for _ in $(seq 1 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$http") 2>/dev/null; then echo "$pid"; exit 0; fi
    kill -0 "$pid" 2>/dev/null || { cat "$data/server.log" >&2; exit 1; }
    sleep 0.2
done
echo "stand-in server did not start" >&2
exit 1
