#!/usr/bin/env bash
# Certificate for the stand-in wallet service (stubs/SwipServer): a self-signed certificate for localhost
# (DNS:localhost, IP:127.0.0.1), one per machine in /usr/local/share/swipserver/ and copied to stubs/SwipServer/cert/
# (git-ignored), trusted by the machine's store and by Mono.
# Idempotent: does nothing when the certificate exists, is valid for another day and is trusted. Needs root.
set -euo pipefail
checkout="$(cd "$(dirname "$0")" && pwd)/cert"
dir=/usr/local/share/swipserver
crt="$dir/localhost.crt"; key="$dir/localhost.key"
trusted=/usr/local/share/ca-certificates/swipserver-localhost.crt
fingerprint() { openssl x509 -in "$1" -noout -fingerprint -sha256; }
mono_trusted() { # cert-sync keeps Mono's machine store as <subject hash>.N files
  local f; for f in /usr/share/.mono/new-certs/Trust/"$(openssl x509 -in "$crt" -noout -subject_hash)".*; do
    [ -f "$f" ] && [ "$(fingerprint "$f")" = "$(fingerprint "$crt")" ] && return 0; done; return 1; }
if [ -f "$crt" ] && [ -f "$key" ] && openssl x509 -in "$crt" -noout -checkend 86400 >/dev/null \
   && cmp -s "$crt" "$trusted" && openssl verify -CAfile /etc/ssl/certs/ca-certificates.crt "$crt" >/dev/null 2>&1 \
   && { ! command -v cert-sync >/dev/null || mono_trusted; }; then
  mkdir -p "$checkout"; cp "$crt" "$key" "$checkout/"; exit 0
fi
mkdir -p "$dir"
if ! { [ -f "$crt" ] && [ -f "$key" ] && openssl x509 -in "$crt" -noout -checkend 86400 >/dev/null; }; then
  openssl req -x509 -newkey rsa:2048 -sha256 -days 825 -nodes -keyout "$key" -out "$crt" -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  chmod 644 "$key" # a test-only key: the server may run as any user
fi
cp "$crt" "$trusted"
update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
mkdir -p "$checkout"; cp "$crt" "$key" "$checkout/"
