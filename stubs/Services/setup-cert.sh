#!/usr/bin/env bash
# Makes the HTTPS certificate of the local replacement servers (stubs/Services) and adds it to
# this machine's trusted certificates, so the app's HTTPS calls to localhost are trusted.
# Run as root (update-ca-certificates); .ci/run calls it. Does nothing when the certificate is
# there, trusted and valid for another day.
set -e
cd "$(dirname "$0")"
CRT=cert/localhost.crt
KEY=cert/localhost.key
TRUSTED=/usr/local/share/ca-certificates/bruno-services-localhost.crt

if [ -f "$CRT" ] && [ -f "$KEY" ] && cmp -s "$CRT" "$TRUSTED" && openssl x509 -checkend 86400 -noout -in "$CRT" >/dev/null; then
  exit 0
fi

mkdir -p cert
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -sha256 \
  -keyout "$KEY" -out "$CRT" -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
  -addext "extendedKeyUsage=serverAuth" 2>/dev/null
chmod 600 "$KEY"
cp "$CRT" "$TRUSTED"
update-ca-certificates >/dev/null
echo "setup-cert: made $PWD/$CRT and added it to the trusted certificates"
