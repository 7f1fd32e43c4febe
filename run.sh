#!/usr/bin/env bash
# ./run.sh test: installs the Debian packages it needs when missing, builds, starts the SQL Server
# stand-in, runs the tests and stops the stand-in. ./run.sh example: the same, with the example.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libsqlite3-0 unixodbc unixodbc-dev gcc gss-ntlmssp"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q --no-install-recommends $missing
fi
case "${1:-}" in
  test) project=tests ;;
  example) project=example ;;
  *) echo "usage: $0 test|example" >&2; exit 2 ;;
esac
dotnet build stubs/SqlServer -v q -nologo
dotnet build $project -v q -nologo

# GetServers: unixODBC loads the stand-in "SQL SERVER" driver from the odbcinst.ini in ODBCSYSINI.
mkdir -p .build/odbc
gcc -shared -fPIC -o .build/odbc/sqlserver.so stubs/odbc/driver.c
printf '[SQL SERVER]\nDriver=%s\n' "$PWD/.build/odbc/sqlserver.so" > .build/odbc/odbcinst.ini
export ODBCSYSINI=$PWD/.build/odbc

# Integrated logins: gss-ntlmssp signs in with the one user in this file.
export NTLM_USER_FILE=$PWD/stubs/ntlm_user
rm -rf .build/data
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe .build/data > .build/stand-in.log 2>&1 &
stand_in=$!
trap 'kill $stand_in' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.1; done

if [ $project = tests ]; then
  runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
  mono "$runner" tests/bin/Debug/net48/DatabaseHelper.Tests.dll -parallel none
else
  mono example/bin/Debug/net48/Example.exe
fi
