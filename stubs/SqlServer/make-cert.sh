#!/usr/bin/env bash
# Stand-in for Microsoft SQL Server used by tests and manual runs: makes the self-signed TLS certificate
# the stand-in presents (SAN DNS:localhost, IP:127.0.0.1).
#
#   make-cert.sh OUT_DIR [--password PW] [--trust]
#
# Writes OUT_DIR/sqlserver-standin.crt (PEM), .key and .pfx (PKCS#12, empty password unless --password).
# --trust (root only) copies the .crt into /usr/local/share/ca-certificates and runs
# update-ca-certificates, so clients that don't set TrustServerCertificate accept it.
set -euo pipefail

usage() { echo "usage: $0 OUT_DIR [--password PW] [--trust]" >&2; exit 2; }

[[ $# -ge 1 ]] || usage
out=$1; shift
password=""
trust=false
while [[ $# -gt 0 ]]; do
  case $1 in
    --password) [[ $# -ge 2 ]] || usage; password=$2; shift 2 ;;
    --trust) trust=true; shift ;;
    *) usage ;;
  esac
done

command -v openssl >/dev/null || { echo "openssl is needed (apt-get install -y openssl)" >&2; exit 1; }

mkdir -p "$out"
name="$out/sqlserver-standin"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 \
  -keyout "$name.key" -out "$name.crt" \
  -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
  -addext "extendedKeyUsage=serverAuth" 2>/dev/null
openssl pkcs12 -export -inkey "$name.key" -in "$name.crt" -out "$name.pfx" -passout "pass:$password"
echo "Wrote $name.crt, $name.key and $name.pfx"

if $trust; then
  [[ $(id -u) -eq 0 ]] || { echo "--trust needs root" >&2; exit 1; }
  cp "$name.crt" /usr/local/share/ca-certificates/sqlserver-standin.crt
  update-ca-certificates >/dev/null
  echo "Trusted: /usr/local/share/ca-certificates/sqlserver-standin.crt"
fi
