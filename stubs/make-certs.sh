#!/bin/bash
# Makes the certificates the EET stand-in and JALNEVO need, in certs/ (where they are missing):
# client.p12 (RSA 2048, password "eet") that signs the messages, and server.pfx, the stand-in's
# HTTPS certificate (localhost, eet.test) issued by a local CA that this machine and Mono trust.
set -e
cd "$(dirname "$0")/.."
mkdir -p certs
cd certs
if [ ! -f client.p12 ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CZ00000019" -keyout client.key -out client.crt
    openssl pkcs12 -export -inkey client.key -in client.crt -passout pass:eet -out client.p12 \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
if [ ! -f server.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EET stand-in CA" -keyout ca.key -out ca.crt \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr
    printf "subjectAltName=DNS:localhost,DNS:eet.test\nextendedKeyUsage=serverAuth\n" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt
    openssl pkcs12 -export -inkey server.key -in server.crt -certfile ca.crt -passout pass: -out server.pfx
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/eet-standin-ca.crt; then
    cp ca.crt /usr/local/share/ca-certificates/eet-standin-ca.crt
    update-ca-certificates
    cert-sync /etc/ssl/certs/ca-certificates.crt
fi
