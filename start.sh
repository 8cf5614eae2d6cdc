#!/usr/bin/env bash
# Starts QuickStart-Gadget under Mono on the current DISPLAY, building it first when needed.
# QuickStart-Gadget.ini and Data/Icons are written beside the built exe.
set -euo pipefail
cd "$(dirname "$0")"
exe=src/bin/Release/net48/QuickStartGadget.exe
if [ ! -f "$exe" ] || [ -n "$(find src stubs -newer "$exe" \( -name '*.cs' -o -name '*.csproj' -o -name '*.c' \) -print -quit)" ]; then
    bash build.sh --no-tests
fi
LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono "$exe" "$@"
