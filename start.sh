#!/bin/bash
# Sends the sample message with JALNEVO.exe to the EET stand-in and shows the answer.
set -e
cd "$(dirname "$0")"
bash setup.sh > /dev/null
dotnet build JALNEVO.sln -nologo -v q
PORT=${PORT:-8443}
dotnet stubs/EetService/bin/Debug/net10.0/EetService.dll "$PORT" certs/server.pfx > /dev/null &
SERVICE=$!
trap 'kill $SERVICE' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null && break; sleep 0.1; done
kill -0 $SERVICE
mkdir -p run
cd run
MONO_IOMAP=all mono ../src/JALNEVO/bin/Debug/net48/JALNEVO.exe - ../certs/client.p12 eet ../example/vstup.xml vystup.xml \
    "https://localhost:$PORT/eet/services/EETServiceSOAP/v3" zprava.xml
cat vystup.xml
echo
