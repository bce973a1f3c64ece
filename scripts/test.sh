#!/usr/bin/env bash
# Builds LanriNia and runs all its tests, starting first every server and stand-in they need.
# Everything the servers write goes under .run/ in the checkout.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
run=$root/.run
rm -rf "$run" && mkdir -p "$run"
pids=()
trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done' EXIT

wait_port() { # port name
    for _ in $(seq 1 120); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "$2 did not start on port $1" >&2
    exit 1
}

dotnet build LanriNia.sln -nologo -v q

# SQL Server: the stand-in in stubs/SqlServer, with the library's schema.
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --db "$run/sqlserver.db" --port 14330 \
    --init src/Sql/datahub-schema.sql > "$run/sqlserver.log" 2>&1 &
pids+=($!)
wait_port 14330 "SQL Server stand-in"
mssql="Server=127.0.0.1,14330;Database=Datahub;User Id=sa;Password=stand-in;Encrypt=false"

env "Datahub-Master-ConnectionString=$mssql" "C5-ConnectionString=$mssql" "Apport-ConnectionString=$mssql" \
    "Autostore-ConnectionString=$mssql" "Autostore-EWCS-ConnectionString=$mssql" "AGR-ConnectionString=$mssql" \
    dotnet test tests/LanriNia.Tests --no-build -nologo
