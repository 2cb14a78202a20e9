#!/usr/bin/env bash
# Stands in for the certificate authority of the tunnel gateway and of the management console:
# makes the test certificates with openssl into the folder given as the first argument.
#
#   ca.crt, ca.key               the test CA (root) that signs the two below
#   gateway.crt, gateway.key     the gateway's server certificate, CN=localhost,
#                                SAN DNS:localhost, IP:127.0.0.1, IP:::1 (the gateway stand-in's)
#   client.p12 (+ .crt, .key)    the client certificate with the CA, PKCS#12, password "tunnel";
#                                its subject carries the marker FetchClientCertFromStore looks for
#   client-nopass.p12            the same without a password (the SCEP install path passes "")
#   wrong-pin.crt, .key          a self-signed CN=localhost with another key: a wrong pinned root
#
# The PKCS#12 files use SHA1/3DES, which Mono reads (not the AES default of OpenSSL 3).
# Files already there are kept, so running it again is fast and changes nothing.
set -euo pipefail

out="${1:?usage: make-certs.sh OUTPUT_DIR}"
mkdir -p "$out"
cd "$out"

P12_PASSWORD=tunnel
MARKER=vpn.gateway-vendor.example
DAYS=3650

if [ -s ca.crt ] && [ -s gateway.crt ] && [ -s client.p12 ] && [ -s client-nopass.p12 ] && [ -s wrong-pin.crt ]; then
    exit 0
fi

# Mono's key store can lose a private key one of whose numbers (private exponent, primes, CRT
# values) is shorter than its full length: the certificate then comes out of the store without
# its key. Such a key is drawn again.
key() {
    until openssl genrsa -out "$1" 2048 2>/dev/null && openssl rsa -in "$1" -noout -text | awk '/^[a-zA-Z]/ { name = $1; next }
        { gsub(/[ \t]/, ""); hex[name] = hex[name] $0 } END { for (k in hex)
        if (split(hex[k], b, ":") - (b[1] == "00") < (k == "privateExponent:" || k == "modulus:" ? 256 : 128)) exit 1 }'; do :; done
}

# CA
key ca.key
openssl req -x509 -new -key ca.key -sha256 -days "$DAYS" -subj "/O=TunnelClient Test/CN=TunnelClient Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -out ca.crt

# leaf signed by the CA: name, subject, extensions
sign() {
    local name="$1" subj="$2" ext="$3"
    key "$name.key"
    openssl req -new -key "$name.key" -subj "$subj" -out "$name.csr"
    printf '%s\n' "$ext" > "$name.ext"
    openssl x509 -req -in "$name.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days "$DAYS" \
        -extfile "$name.ext" -out "$name.crt" 2>/dev/null
    rm -f "$name.csr" "$name.ext"
}

sign gateway "/O=TunnelClient Test/CN=localhost" \
"basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1"

sign client "/O=TunnelClient Test/CN=device.$MARKER" \
"basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=clientAuth"

p12() {
    openssl pkcs12 -export -inkey client.key -in client.crt -certfile ca.crt -name "device.$MARKER" \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$2" -out "$1"
}
p12 client.p12 "$P12_PASSWORD"
p12 client-nopass.p12 ""

# a CN=localhost root whose key is not the gateway's
key wrong-pin.key
openssl req -x509 -new -key wrong-pin.key -sha256 -days "$DAYS" -subj "/O=TunnelClient Test/CN=localhost" \
    -addext "basicConstraints=critical,CA:TRUE" -out wrong-pin.crt

rm -f ca.srl
