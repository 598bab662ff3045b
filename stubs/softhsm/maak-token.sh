#!/usr/bin/env bash
# Loads a test card into SoftHSM (the real PKCS#11 token of Debian's softhsm2): a token with an RSA key
# and a self-signed certificate under one id, for the smart-card signing of Ondertekening.
# Usage: maak-token.sh FOLDER PIN [NAME]
# Writes FOLDER/softhsm2.conf; use it with SOFTHSM2_CONF=FOLDER/softhsm2.conf and
# EVRIZA_PKCS11=/usr/lib/softhsm/libsofthsm2.so. Prints the certificate's SHA-1 thumbprint.
set -euo pipefail
map=$1; pin=$2; naam=${3:-Test Ondertekenaar}
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$map/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$map" > "$map/softhsm2.conf"
export SOFTHSM2_CONF=$map/softhsm2.conf
softhsm2-util --init-token --free --label evriza --pin "$pin" --so-pin 12345678 >/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$naam" \
  -keyout "$map/sleutel.pem" -out "$map/cert.pem" 2>/dev/null
openssl pkcs8 -topk8 -nocrypt -in "$map/sleutel.pem" -outform DER -out "$map/sleutel.der"
openssl x509 -in "$map/cert.pem" -outform DER -out "$map/cert.der"
pkcs11-tool --module "$module" --login --pin "$pin" --token-label evriza \
  --write-object "$map/sleutel.der" --type privkey --id 01 --label "$naam" >/dev/null 2>&1
pkcs11-tool --module "$module" --login --pin "$pin" --token-label evriza \
  --write-object "$map/cert.der" --type cert --id 01 --label "$naam" >/dev/null 2>&1
openssl x509 -in "$map/cert.pem" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g'
