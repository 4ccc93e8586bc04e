#!/bin/sh
# Builds the DPAPI stand-in (dpapi.c) as crypt32.dll.so and kernel32.dll.so into the given folder,
# where .NET finds them for RepairTransaction's DllImports of crypt32.dll and kernel32.dll.
set -e
out=${1:?usage: stubs/build.sh OUTPUT_FOLDER}
mkdir -p "$out"
for name in crypt32 kernel32; do gcc -shared -fPIC -o "$out/$name.dll.so" "$(dirname "$0")/dpapi.c"; done
