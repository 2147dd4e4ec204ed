#!/usr/bin/env bash
# Builds the library and runs its tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build examples/HsmsExample -v q -nologo
dotnet test tests/Ralvelix.RenraTec.Tests "$@"
