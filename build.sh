#!/bin/sh
# Builds the launcher, its stand-ins (stubs/) and its tests.
#   ./build.sh         build
#   ./build.sh test    build, then run the tests (under Xvfb when no display is open)
#   ./build.sh start   build, then start the launcher with the stand-in game and release server
set -e
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
app=src/bin/Debug/net48 tests=tests/bin/Debug/net48
# DlcInstaller puts \\?\ before its paths: on Linux a folder of that name, linked to /.
ln -sfn / "$app/\\\\?\\"; ln -sfn / "$tests/\\\\?\\"
xvfb() { if [ -n "$DISPLAY" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi; }
case "$1" in
test)
    cd "$tests"
    xvfb timeout 1200 mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" RockBand3DeluxeLauncher.Tests.dll -noshadow -parallel none ;;
start)
    mkdir -p releases
    python3 stubs/release-server.py releases 8765 & server=$!
    trap 'kill $server' EXIT
    cd "$app"
    RB3DX_UPDATES_URL=http://127.0.0.1:8765/releases xvfb mono RockBand3DeluxeLauncher.exe --xex "$(cd ../../../../stubs/game && pwd)/default.xex" ;;
esac
