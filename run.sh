#!/usr/bin/env bash
# ./run.sh test: installs the Debian packages it needs when missing, builds, runs the tests.
# ./run.sh example: the same, then runs the example.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libsqlite3-0"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q --no-install-recommends $missing
fi
case "${1:-}" in
  test)
    dotnet build tests -v q -nologo
    runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
    mono "$runner" tests/bin/Debug/net48/DatabaseHelper.Tests.dll -parallel none ;;
  example)
    dotnet build example -v q -nologo
    mono example/bin/Debug/net48/Example.exe ;;
  *) echo "usage: $0 test|example" >&2; exit 2 ;;
esac
