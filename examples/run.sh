#!/usr/bin/env bash
# Runs the example program against the SQL Server stand-in, loaded with the schema and the
# example's seed rows. What it writes goes under .run/example/.
set -euo pipefail
cd "$(dirname "$0")/.."
run=$PWD/.run/example
rm -rf "$run" && mkdir -p "$run"

dotnet build examples/PrintDispatchNote -nologo -v q > /dev/null
dotnet build stubs/SqlServer -nologo -v q > /dev/null
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --db "$run/sqlserver.db" --port 14331 \
    --init src/Sql/datahub-schema.sql --init examples/PrintDispatchNote/seed.sql > "$run/sqlserver.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
for _ in $(seq 1 120); do (echo > /dev/tcp/127.0.0.1/14331) 2>/dev/null && break; sleep 0.5; done

cd "$run"
env "Datahub-Master-ConnectionString=Server=127.0.0.1,14331;Database=Datahub;User Id=sa;Password=stand-in;Encrypt=false" \
    dotnet "$OLDPWD/examples/PrintDispatchNote/bin/Debug/net10.0/PrintDispatchNote.dll"
