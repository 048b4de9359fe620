#!/usr/bin/env bash
# Builds the mod, the stand-ins under stubs/ and the stand-in game into build/game, laid out as
# the game is: build/game/Binaries/Retail/MK11Game with the mod folder MK11AccessKit/ beside it.
#   ./build.sh               build everything
#   ./build.sh test          build, then run the tests
#   ./build.sh run SCENARIO  build, then play a scenario in the stand-in game
set -euo pipefail
cd "$(dirname "$0")"
retail=build/game/Binaries/Retail
mkdir -p "$retail/MK11AccessKit"

rid=linux-$(uname -m | sed 's/x86_64/x64/; s/aarch64/arm64/')
dotnet_root=$(dirname "$(readlink -f "$(command -v dotnet)")")
host_pack=$(ls -d "$dotnet_root"/packs/Microsoft.NETCore.App.Host."$rid"/*/runtimes/"$rid"/native | sort -V | tail -n 1)

for c in kernel32 user32 winmm d3d11; do
  gcc -O2 -Wall -fPIC -shared -o "$retail/lib$c.dll.so" "stubs/native/$c.c" -lpthread
done
gcc -O2 -Wall -fPIC -shared -o "$retail/libxinput1_4.dll.so" stubs/native/xinput.c
gcc -O2 -Wall -fPIC -shared -o "$retail/libprism.so" stubs/native/prism.c
gcc -O2 -Wall -rdynamic -I"$host_pack" -o "$retail/MK11Game" stubs/game/host.c "$host_pack/libnethost.a" -ldl -lstdc++

dotnet build stubs/game/StandinGame -c Release -o "$retail" --nologo -v q
dotnet build src -c Release -o "$retail/MK11AccessKit" --nologo -v q

case "${1:-}" in
  test) rm -rf build/runs; dotnet test tests/MK11AccessKit.Tests --nologo ;;
  run) shift; "$retail/MK11Game" "$(readlink -f "$1")" ;;
esac
