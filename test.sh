#!/usr/bin/env bash
# Builds everything and runs all tests. The serial tests need the pty library of stubs/ preloaded.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
LD_PRELOAD="$PWD/stubs/ptyfix.so" dotnet test ObnoTec.slnx
