#!/bin/sh
# Builds everything and runs the xunit tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")/.."
./build.sh
dotnet build tests/KidsPCGuard.Tests/KidsPCGuard.Tests.csproj -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
PATH="$PWD/stubs:$PATH" SCHTASKS_DIR="$PWD/build/tests/schtasks" \
  xvfb-run -a -s "-screen 0 1366x900x24 -ac" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" build/tests/KidsPCGuard.Tests.dll "$@"
