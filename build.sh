#!/usr/bin/env bash
# Builds both editions and the stand-ins, then runs all the tests: the Linux edition's with
# dotnet test, the Windows edition's under Mono with xunit's net48 console runner.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/native/build.sh
dotnet build 002_MbgwConfigurator
dotnet test 001_MbgwConfigurator/tests
dotnet build 002_MbgwConfigurator/tests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
native="$PWD/stubs/native/lib"
LD_LIBRARY_PATH="$native" LD_PRELOAD="$native/libmodemlines.so" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  002_MbgwConfigurator/tests/bin/Debug/net48/MbgwConfigurator.Tests.dll
