#!/usr/bin/env bash
# Builds the add-in, the stand-in and the tests, then runs the tests under Mono and Xvfb, each run with its own
# empty application-data folder.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/QuareRio.LanbetroGpn.Tests.csproj -nologo -v q
export XDG_CONFIG_HOME="$(mktemp -d)" MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x1024x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/bin/Debug/QuareRio.LanbetroGpn.Tests.dll -noshadow "$@"
