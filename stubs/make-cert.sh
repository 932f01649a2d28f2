#!/bin/bash
# Makes the certificate for "localhost" that the stand-in cloud service serves, when it is
# missing, and has Mono trust it for the current user. Its subject names the stand-in and a random
# serial, since cert-sync drops rather than replaces a trusted one of the same subject.
set -e
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=CloudService stand-in $(openssl rand -hex 8)/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
cert-sync --user "$dir/localhost.crt" >/dev/null
