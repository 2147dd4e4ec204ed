#!/usr/bin/env bash
# Builds the library, its example and the pty stand-in, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/ptymodem.so stubs/ptymodem.c -ldl
dotnet build examples/HsmsExample -v q -nologo
LD_PRELOAD="$PWD/stubs/bin/ptymodem.so" dotnet test tests/Ralvelix.RenraTec.Tests "$@"
