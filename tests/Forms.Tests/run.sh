#!/bin/sh
# Builds B and its tests, then runs them with xunit's console runner under mono on a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build -c Release
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/Release/net48/Forms.Tests.dll "$@"
