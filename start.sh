#!/usr/bin/env bash
# Starts the client under Mono and Xvfb with the stand-ins it needs (README): the registry seed, the
# native stand-ins, and, inside a private network namespace (stubs/netns), the WWH server stand-in,
# which is also the VPN server's. Arguments go to the client (e.g. --start-minimized).
set -eu
cd "$(dirname "$0")"
stubs/seed-registry
make -s -C stubs
dotnet build JALVIVIK.VPNClient -nologo -v q
exec stubs/netns bash -c '
  data=$(mktemp -d) && cp stubs/wwh/data/*.json "$data"
  stubs/wwh/server --data "$data" > /dev/null & server=$!
  MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/lib" xvfb-run -a -s "-screen 0 1024x768x24" \
    mono JALVIVIK.VPNClient/bin/Debug/net48/JALVIVIK.VPNClient.exe "$@"
  kill $server' client "$@"
