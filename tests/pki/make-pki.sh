#!/usr/bin/env bash
# Makes a throwaway test PKI (CA, code-signing, TSA and JWKS certificates) with openssl.
# Usage: tests/pki/make-pki.sh <output-dir>   (does nothing if <output-dir>/.complete exists)
# Test material only: keys are unencrypted, PFX password is "test-password".
set -euo pipefail
out="${1:?usage: make-pki.sh <output-dir>}"
[ -f "$out/.complete" ] && { echo "test PKI already in $out"; exit 0; }
mkdir -p "$out"; cd "$out"
PASS=test-password
DAYS=3650
SUBJ="/C=US/O=Solid Test"

rsa_key() { openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key"; }
ec_key()  { openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out "$1.key"; }

# issue NAME SUBJECT EXTENSIONS... : certificate for NAME.key signed by the CA
issue() {
  local name=$1 subj=$2; shift 2
  openssl req -new -key "$name.key" -subj "$subj" -out "$name.csr"
  openssl x509 -req -in "$name.csr" -CA ca.pem -CAkey ca.key -set_serial "0x$(openssl rand -hex 8)" \
    -days "$DAYS" -sha256 -out "$name.pem" \
    -extfile <(printf '%s\n' "basicConstraints=critical,CA:FALSE" "subjectKeyIdentifier=hash" \
                              "authorityKeyIdentifier=keyid" "$@")
  rm -f "$name.csr"
}

# pfx NAME : PKCS#12 with key, certificate and CA certificate (AES-256/SHA-256, loads in .NET and BouncyCastle)
pfx() {
  openssl pkcs12 -export -in "$1.pem" -inkey "$1.key" -certfile ca.pem -name "$1" -out "$1.pfx" \
    -passout "pass:$PASS" -certpbe AES-256-CBC -keypbe AES-256-CBC -macalg sha256
  cat "$1.pem" ca.pem "$1.key" > "$1-bundle.pem"   # certificate chain + key in one PEM
}

# CA
rsa_key ca
openssl req -x509 -new -key ca.key -subj "$SUBJ/CN=Solid Test Root CA" -days "$DAYS" -sha256 -out ca.pem \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"

# Code signing with the Apple team extension (Developer ID marker, NULL value) and the team id as OU
rsa_key codesign
issue codesign "$SUBJ/OU=ABCDE12345/CN=Developer ID Application: Solid Test (ABCDE12345)" \
  "keyUsage=critical,digitalSignature" "extendedKeyUsage=critical,codeSigning" \
  "1.2.840.113635.100.6.1.13=DER:0500"
pfx codesign

# Code signing without the Apple extension or team OU
rsa_key codesign-plain
issue codesign-plain "$SUBJ/CN=Solid Test Code Signing" \
  "keyUsage=critical,digitalSignature" "extendedKeyUsage=critical,codeSigning"
pfx codesign-plain

# Time-stamping authority (RFC 3161 wants exactly one, critical, timeStamping EKU)
rsa_key tsa
issue tsa "$SUBJ/CN=Solid Test TSA" "keyUsage=critical,digitalSignature,nonRepudiation" \
  "extendedKeyUsage=critical,timeStamping"
pfx tsa

# JWKS test certificates: PEM, DER and .cer (DER)
ec_key jwks-ec
rsa_key jwks-rsa
for n in jwks-ec jwks-rsa; do
  issue "$n" "$SUBJ/CN=Solid Test JWKS ${n#jwks-}" "keyUsage=critical,digitalSignature"
  openssl x509 -in "$n.pem" -outform DER -out "$n.der"
  cp "$n.der" "$n.cer"
done

openssl x509 -in ca.pem -outform DER -out ca.der
chmod 600 ./*.key
touch .complete
echo "test PKI made in $out"
