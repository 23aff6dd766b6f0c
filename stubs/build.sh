#!/bin/sh
# Builds the Windows stand-in (windows.c) into stubs/lib, one library for each DLL that Guard imports.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for dll in fwpuclnt userenv advapi32 kernel32; do gcc -shared -fPIC -O2 -Wall -o "lib/lib$dll.so" windows.c; done
