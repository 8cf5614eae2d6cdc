#!/usr/bin/env bash
# Builds QuickStart-Gadget and its tests, then runs the tests under Mono and Xvfb with the
# user32/shell32 stand-ins from stubs/. Installs with apt-get only what is missing.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for package in mono-devel libgdiplus xvfb xauth fonts-dejavu-core gcc; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libuser32.so stubs/user32.c
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libshell32.so stubs/shell32.c
dotnet build tests/QuickStartGadget.Tests.csproj -c Release -nologo -v q
[ "${1:-}" = "--no-tests" ] && exit 0
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
status=0
rm -f tests/bin/results.xml
LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    xvfb-run -a -s "-screen 0 1280x800x24" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Release/net48/QuickStartGadget.Tests.dll -parallel none -xml tests/bin/results.xml || status=$?
# The closing line CI reads: counts from the runner's report.
sed -n 's/.*<assembly .* passed="\([0-9]*\)" failed="\([0-9]*\)" skipped="\([0-9]*\)".*/Tests: \1 passed, \2 failed, \3 skipped/p' tests/bin/results.xml
exit $status
