#!/usr/bin/env bash
# Builds and runs the example; starts the SQL Server stand-in for its data part and stops it after.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example -nologo -v q
dotnet build stubs/SqlServer -nologo -v q -o example/bin/sqlstub
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
db=$(mktemp)
dotnet example/bin/sqlstub/SqlServerStub.dll "$port" "$db" > /dev/null &
stub=$!
trap 'kill $stub; rm -f "$db"' EXIT
sleep 2
MONO_IOMAP=all xvfb-run -a mono example/bin/Debug/net48/Example.exe "Data Source=127.0.0.1,$port;User ID=sa;Password=stand-in;Encrypt=false"
