#!/bin/sh
# Builds every part and runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
# The tests write the registry (Mono keeps it in files) in folders of their own, and the capture
# code reads system metrics from the display: an X server of their own.
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)" HOME="$(mktemp -d)"
xvfb-run -a mono "$runner" bin/Tests.dll -noshadow -appdomains denied "$@"
