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

# Debian's servers, installed where missing.
need=()
command -v pg_ctlcluster > /dev/null || need+=(postgresql)
[ -x /usr/sbin/mariadbd ] || need+=(mariadb-server)
command -v rabbitmq-server > /dev/null || need+=(rabbitmq-server)
/usr/bin/python3 -c 'import pyftpdlib' 2> /dev/null || need+=(python3-pyftpdlib)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" > "$run/apt.log"
fi

dotnet build LanriNia.sln -nologo -v q -clp:ErrorsOnly

# PostgreSQL: Debian's cluster on loopback, with the user and database lanrinia.
read -r pg_version pg_cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$pg_version" "$pg_cluster" status > /dev/null || pg_ctlcluster "$pg_version" "$pg_cluster" start
(cd /tmp && su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE lanrinia LOGIN SUPERUSER PASSWORD ''lanrinia''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'lanrinia')\gexec
SELECT 'CREATE DATABASE lanrinia OWNER lanrinia' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'lanrinia')\gexec
SQL
)
postgres="Host=127.0.0.1;Port=5432;Database=lanrinia;Username=lanrinia;Password=lanrinia"

# MariaDB: Debian's server on loopback, with the user and database lanrinia.
service mariadb status > /dev/null || service mariadb start > /dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS lanrinia;
    CREATE USER IF NOT EXISTS 'lanrinia'@'localhost' IDENTIFIED BY 'lanrinia';
    CREATE USER IF NOT EXISTS 'lanrinia'@'127.0.0.1' IDENTIFIED BY 'lanrinia';
    GRANT ALL ON lanrinia.* TO 'lanrinia'@'localhost';
    GRANT ALL ON lanrinia.* TO 'lanrinia'@'127.0.0.1';"
mysql="Server=127.0.0.1;Port=3306;Database=lanrinia;Uid=lanrinia;Pwd=lanrinia;SslMode=Disabled"

# RabbitMQ: Debian's broker on loopback (user guest).
rabbitmqctl -q status > /dev/null 2>&1 || rabbitmq-server -detached
wait_port 5672 "RabbitMQ"
rabbitmqctl -q await_startup > /dev/null

# FTP: Debian's pyftpdlib on loopback, user lanrinia with a writable folder.
mkdir -p "$run/ftp"
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u lanrinia -P lanrinia -w -d "$run/ftp" > "$run/ftp.log" 2>&1 &
pids+=($!)
wait_port 2121 "FTP server"

# S3: moto_server on loopback (the machine image's Python), with the two buckets BucketHelper names.
python3 -c 'import flask_cors' 2> /dev/null || pip install -q --retries 0 flask-cors > "$run/pip.log" 2>&1
moto_server -H 127.0.0.1 -p 5000 > "$run/moto.log" 2>&1 &
pids+=($!)
wait_port 5000 "moto S3 server"
for bucket in belratia-cdn1 belratia-images; do
    curl -sf -X PUT "http://127.0.0.1:5000/$bucket" > /dev/null
done

# SQL Server: the stand-in in stubs/SqlServer, with the library's schema.
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --db "$run/sqlserver.db" --port 14330 \
    --init src/Sql/datahub-schema.sql > "$run/sqlserver.log" 2>&1 &
pids+=($!)
wait_port 14330 "SQL Server stand-in"
mssql="Server=127.0.0.1,14330;Database=Datahub;User Id=sa;Password=stand-in;Encrypt=false"

env "Datahub-Master-ConnectionString=$mssql" "C5-ConnectionString=$mssql" "Apport-ConnectionString=$mssql" \
    "Autostore-ConnectionString=$mssql" "Autostore-EWCS-ConnectionString=$mssql" "AGR-ConnectionString=$mssql" \
    "DigitalOcean-Spaces-ServiceUrl=http://127.0.0.1:5000" "DigitalOcean-Spaces-AccessKey=test" "DigitalOcean-Spaces-SecretKey=test" \
    "WebAPI-DB-ConnectionString=$postgres" "MartenDB-ConnectionString=$postgres" "VXMYSQL01-MYSQL-DBWriter=$mysql" \
    dotnet test tests/LanriNia.Tests --no-build -nologo
