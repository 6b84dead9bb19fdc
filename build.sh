#!/bin/sh
# Builds the Win32 stand-in (build/stubs/libwin32.so) and the program (build/KidsPCGuard.exe).
set -e
cd "$(dirname "$0")"
mkdir -p build/stubs
gcc -shared -fPIC -O2 -o build/stubs/libwin32.so stubs/libwin32.c -lX11 -lXss
dotnet build src/KidsPCGuard.csproj -nologo -v q
