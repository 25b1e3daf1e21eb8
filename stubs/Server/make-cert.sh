#!/usr/bin/env bash
# Creates, when missing, a local CA and a certificate for localhost signed by it (the stand-in SMTP
# server's STARTTLS certificate, localhost.pfx), and makes Mono trust the CA (cert-sync --user).
# Each CA gets its own name: Mono's store files CAs by name, and a second checkout on the same
# machine must not be taken for the first one's CA.
set -euo pipefail
dir=${1:-"$(dirname "$0")/certs"}
mkdir -p "$dir"
cd "$dir"
if [ ! -f localhost.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 \
        -subj "/CN=SolreLia Stand-in CA $(date +%s%N)" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout localhost.key -out localhost.csr -subj "/CN=localhost" 2>/dev/null
    printf "subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" > ext.cnf
    openssl x509 -req -in localhost.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out localhost.crt \
        -days 3650 -extfile ext.cnf 2>/dev/null
    openssl pkcs12 -export -out localhost.pfx -inkey localhost.key -in localhost.crt -passout pass:
fi
cert-sync --user ca.pem >/dev/null
