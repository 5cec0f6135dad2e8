#!/usr/bin/env bash
# Builds the native replacement (hpbuio.c, with libcurl and net-snmp) as libhpbuio64.so and libhpbuiodm64.so in stubs/.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libhpbuio64.so hpbuio.c -lcurl -lnetsnmp
cp libhpbuio64.so libhpbuiodm64.so
