#!/bin/bash
# Stand-in for a smart card: makes a card on SoftHSM2 as two tokens "<card name> PIN1" and
# "<card name> PIN2" in the given token folder (each token's user PIN is that PIN, its SO PIN
# that PIN's PUK), with an RSA 2048 key generated on each token and a certificate for it issued
# by a throwaway CA (subject CN = the card name, the holder; the PIN1 key also decrypts).
# Writes <token folder>/softhsm2.conf if absent (point SOFTHSM2_CONF at it) and builds the card's
# PKCS#11 module <token folder>/libcard.so (SoftHSM2 plus PIN try counters, see card/pin-tries.c).
# Appends "<token id> pin1 <puk1>" and "<token id> pin2 <puk2>" to the PUK file for the card
# management service stand-in; the token id is the PIN1 token's serial number, printed at the end.
# Needs softhsm2, opensc (pkcs11-tool), openssl, gcc and libp11-kit-dev.
set -euo pipefail
if [ $# -ne 7 ]; then
	echo "usage: $0 <softhsm token dir> <card name> <pin1> <pin2> <puk1> <puk2> <puk file>" >&2
	exit 2
fi
name=$2 pukFile=$7
mkdir -p "$1"
dir=$(cd "$1" && pwd)
export SOFTHSM2_CONF=$dir/softhsm2.conf
[ -f "$SOFTHSM2_CONF" ] || printf 'directories.tokendir = %s\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$SOFTHSM2_CONF"
[ -f "$dir/libcard.so" ] || cc -shared -fPIC -I/usr/include/p11-kit-1 -Wl,-z,nodelete -o "$dir/libcard.so" "$(dirname "$0")/card/pin-tries.c" -ldl -lpthread
module=/usr/lib/softhsm/libsofthsm2.so
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$name CA" -keyout "$work/ca.key" -out "$work/ca.crt" 2>/dev/null

# make_token <PIN1|PIN2> <pin> <puk> <key usage>: a token with a key and its certificate.
make_token() {
	local label="$name $1"
	local p11=(pkcs11-tool --module "$module" --token-label "$label" --login --pin "$2")
	softhsm2-util --init-token --free --label "$label" --pin "$2" --so-pin "$3" >/dev/null
	"${p11[@]}" --keypairgen --key-type rsa:2048 --id 01 --label "$1" $4 >/dev/null 2>&1
	"${p11[@]}" --read-object --type pubkey --id 01 -o "$work/$1.pub" >/dev/null 2>&1
	openssl pkey -pubin -inform DER -in "$work/$1.pub" -out "$work/$1.pem"
	openssl req -new -key "$work/ca.key" -subj "/CN=$name" 2>/dev/null |
		openssl x509 -req -days 1825 -CA "$work/ca.crt" -CAkey "$work/ca.key" -CAcreateserial \
			-force_pubkey "$work/$1.pem" -outform DER -out "$work/$1.crt" 2>/dev/null
	"${p11[@]}" --write-object "$work/$1.crt" --type cert --id 01 --label "$1" >/dev/null 2>&1
}
make_token PIN1 "$3" "$5" "--usage-sign --usage-decrypt"
make_token PIN2 "$4" "$6" "--usage-sign"

serial=$(pkcs11-tool --module "$module" -L | awk -v label="$name PIN1" '
	/token label/ { sub(/^[^:]*: /, ""); found = ($0 == label) }
	/serial num/ && found { print $NF; exit }')
printf '%s pin1 %s\n%s pin2 %s\n' "$serial" "$5" "$serial" "$6" >> "$pukFile"
echo "$serial"
