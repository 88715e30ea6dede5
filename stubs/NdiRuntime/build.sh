#!/usr/bin/env bash
# Builds the NDI runtime stand-in (ndi.c) with Debian's gcc into bin/libndi.so.5 beside this
# script, installing gcc where it is missing. Put that folder on LD_LIBRARY_PATH for the program.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v gcc >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq gcc libc6-dev >/dev/null
fi

mkdir -p bin
if [ ! -f bin/libndi.so.5 ] || [ ndi.c -nt bin/libndi.so.5 ]; then
    gcc -O2 -Wall -shared -fPIC -Wl,-soname,libndi.so.5 -o bin/libndi.so.5 ndi.c
fi
