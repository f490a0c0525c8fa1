#!/usr/bin/env bash
# Stand-in for the user's e-signature smart card: a SoftHSM2 token, reached through the same PKCS#11
# calls that a real card's driver serves. Makes (or reuses) a token in DIR holding a 2048-bit RSA key
# and its self-signed certificate (CKA_ID 01), behind PIN (default 123456).
# Usage: bash stubs/softhsm-card.sh DIR [PIN]; then SOFTHSM2_CONF=DIR/softhsm2.conf points SoftHSM at it.
set -euo pipefail
mkdir -p "$1/tokens"
dir=$(cd "$1" && pwd)
pin=${2:-123456}
module=/usr/lib/softhsm/libsofthsm2.so
export SOFTHSM2_CONF=$dir/softhsm2.conf
[ -f "$dir/cert.der" ] && exit 0
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\n' "$dir" > "$SOFTHSM2_CONF"
softhsm2-util --init-token --free --label belbeDor --so-pin "0$pin" --pin "$pin"
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/key.pem" -outform DER -out "$dir/cert.der" -days 3650 -subj "/CN=Test Kart/emailAddress=kart@test.com"
softhsm2-util --import "$dir/key.pem" --token belbeDor --label sign --id 01 --pin "$pin"
rm "$dir/key.pem"
pkcs11-tool --module "$module" --token-label belbeDor --login --pin "$pin" --write-object "$dir/cert.der" --type cert --id 01 --label sign
