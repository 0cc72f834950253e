#!/usr/bin/env bash
# Builds everything and runs all tests. The serial tests need the pty library of stubs/ preloaded;
# the Bluetooth scan's second AppDomain finds the project's assemblies through MONO_PATH.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
dotnet build ObnoTec.slnx
MONO_PATH="$(echo "$PWD"/tests/bin/Debug/net48/linux-*)" LD_PRELOAD="$PWD/stubs/ptyfix.so" dotnet test ObnoTec.slnx --no-build
