#!/bin/bash
# Installs what JALNEVO, its tests and the stand-ins need where it is missing, makes the
# certificates (stubs/make-certs.sh) and maps eet.test to this machine for the proxy test.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-complete openssl tinyproxy ca-certificates >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete openssl tinyproxy ca-certificates
fi
bash stubs/make-certs.sh
grep -q "eet\.test" /etc/hosts || echo "127.0.0.1 eet.test" >> /etc/hosts
