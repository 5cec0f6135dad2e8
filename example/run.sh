#!/usr/bin/env bash
# Builds the example and runs it against the stand-in printer in stubs/: bash example/run.sh DEVICE PATH
# Starts snmpd (left running, see stubs/snmpd.sh) and, for the run only, an HTTP server on 127.0.0.1:8080.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh
bash stubs/snmpd.sh
dotnet build example -nologo -v q >/dev/null
python3 -m http.server 8080 --bind 127.0.0.1 --directory stubs/devices/USB001/http >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null && break; sleep 0.1; done
HPBUIO_DEVICES=$PWD/stubs/devices mono example/bin/Debug/net48/Example.exe "$@"
