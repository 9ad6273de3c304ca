#!/bin/bash
# Builds the program, the stand-in phone and the tests, then runs the tests under Xvfb and Mono.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/libptyline.so stubs/ptyline.c -ldl
dotnet build -v q stubs/Phone/Phone.csproj
dotnet build -v q tests/GalteTix.Tests.csproj
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
runner="$(find "$packages/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)"
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/libptyline.so" xvfb-run -a mono "$runner" tests/bin/Debug/net48/GalteTix.Tests.dll -noshadow "$@"
