#!/usr/bin/env bash
# Makes the HTTPS certificate of the local replacement servers (stubs/Services) and adds it to
# this machine's trusted certificates, so the app's HTTPS calls to localhost are trusted. One
# certificate serves every checkout: it is kept in ${XDG_DATA_HOME:-~/.local/share}/bruno-services/,
# where the servers look for it. Run as root (update-ca-certificates); .ci/run calls it. Does
# nothing when the certificate is there, trusted and valid for another day.
set -e
DIR="${XDG_DATA_HOME:-$HOME/.local/share}/bruno-services"
CRT="$DIR/localhost.crt"
KEY="$DIR/localhost.key"
TRUSTED=/usr/local/share/ca-certificates/bruno-services-localhost.crt

if [ -f "$CRT" ] && [ -f "$KEY" ] && cmp -s "$CRT" "$TRUSTED" && openssl x509 -checkend 86400 -noout -in "$CRT" >/dev/null; then
  exit 0
fi

mkdir -p "$DIR"
if [ ! -f "$CRT" ] || [ ! -f "$KEY" ] || ! openssl x509 -checkend 86400 -noout -in "$CRT" >/dev/null; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -sha256 \
    -keyout "$KEY" -out "$CRT" -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  chmod 600 "$KEY"
fi
cp "$CRT" "$TRUSTED"
update-ca-certificates >/dev/null 2>&1
echo "setup-cert: $CRT is trusted"
