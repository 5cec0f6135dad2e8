#!/usr/bin/env bash
# Builds the native replacement (hpbuio.c) as libhpbuio64.so and libhpbuiodm64.so in stubs/.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libhpbuio64.so hpbuio.c -lcurl
cp libhpbuio64.so libhpbuiodm64.so
