#!/bin/sh
# Builds libvpxmd.so, the native stand-in for vpxmd, next to this script (needs gcc, libvpx-dev, python3).
set -eu
cd "$(dirname "$0")"
soname=$(objdump -p "$(gcc -print-file-name=libvpx.so)" | awk '/SONAME/ {print $2}')
gcc -shared -fPIC -O2 -Wall -s -DLIBVPX_SONAME="\"$soname\"" -Wl,--hash-style=sysv \
    -o libvpxmd.so vpxmd_stub.c -ldl
python3 fixnames.py libvpxmd.so
