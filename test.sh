#!/usr/bin/env bash
# Builds every project and runs the tests under Mono, with the stand-ins from stubs/ (README).
set -euo pipefail
cd "$(dirname "$0")"
stubs/seed-registry
make -s -C stubs
dotnet build JALVIVIK.sln -nologo -v q
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/lib" PATH="$PWD/stubs/path:$PATH"
xvfb-run -a dotnet test tests --no-build
