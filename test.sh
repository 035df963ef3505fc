#!/usr/bin/env bash
# Builds everything and runs all tests under Xvfb, with the pty shim (stubs/ptyshim.c) preloaded.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
dotnet build BelnoRel.sln
LD_PRELOAD="$PWD/stubs/ptyshim.so" xvfb-run -a dotnet test BelnoRel.sln --no-build "$@"
