#!/usr/bin/env bash
# Starts the portal stand-in (stubs/portal) in the background on $IXDALIX_PORTAL_ADDRESS:443 with a new
# certificate for portal.example that Mono is made to trust (cert-sync --user). Prints the server's pid.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
address=${IXDALIX_PORTAL_ADDRESS:?set IXDALIX_PORTAL_ADDRESS to this machine, e.g. 127.0.0.1}
state=$(mktemp -d)
openssl req -x509 -newkey rsa:3072 -nodes -days 2 -subj "/CN=portal.example" \
  -addext "subjectAltName=DNS:portal.example" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey "$state/key.pem" -in "$state/cert.pem" -out "$state/portal.pfx"
# cert-sync keeps an older certificate of the same subject: drop it first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$state/cert.pem")".*
cert-sync --quiet --user "$state/cert.pem"
mono "$here/bin/Debug/net48/Portal.exe" "$address" "$state/portal.pfx" >"$state/portal.log" 2>&1 &
pid=$!
for _ in $(seq 50); do
  grep -q listening "$state/portal.log" && break
  kill -0 "$pid" 2>/dev/null || { cat "$state/portal.log" >&2; exit 1; }
  sleep 0.2
done
echo "$pid"
