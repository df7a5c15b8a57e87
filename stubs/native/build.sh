#!/usr/bin/env bash
# Builds the two native stand-ins that the Windows edition needs under Mono (see each .c file).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -o lib/libsetupapi.so setupapi.c
gcc -shared -fPIC -O2 -o lib/libmodemlines.so modemlines.c -ldl
