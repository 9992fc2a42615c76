#!/usr/bin/env bash
# Stand-ins, not part of the product: starts the hosts the KJA service needs on this machine.
# Installs Mono and PostgreSQL 15 when missing, starts PostgreSQL, creates role and database kja
# (loading stubs/postgres.sql, db/KJA.sql and stubs/KJ.sql when it creates the database), then builds
# and starts the SQL Server stand-in (stubs/SqlServer) in the background on 127.0.0.1:1433.
# Run as root from anywhere; a second run leaves what is already running.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
port=1433
mkdir -p "$top/log"

if ! command -v mono >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete postgresql-15 >/dev/null
fi

pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
for i in $(seq 30); do su postgres -c "pg_isready -q" && break; sleep 1; done

if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='kja'\"" | grep -q 1; then
    su postgres -c "psql -q -c \"CREATE ROLE kja LOGIN PASSWORD 'kja'\""
fi
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='kja'\"" | grep -q 1; then
    su postgres -c "psql -q -c 'CREATE DATABASE kja OWNER kja'"
    su postgres -c "psql -q -v ON_ERROR_STOP=1 -d kja" < "$top/stubs/postgres.sql"
    PGPASSWORD=kja psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U kja -d kja < "$top/db/KJA.sql"
    PGPASSWORD=kja psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U kja -d kja < "$top/stubs/KJ.sql"
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    dotnet build -c Release -v q -nologo "$top/stubs/SqlServer" >/dev/null
    nohup dotnet "$top/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" $port \
        "Host=127.0.0.1;Port=5432;Database=kja;Username=kja;Password=kja" > "$top/log/sqlserver.log" 2>&1 &
    for i in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "SQL Server stand-in did not start, see log/sqlserver.log"; exit 1; }
fi
echo "hosts ready: PostgreSQL (database kja), SQL Server stand-in on 127.0.0.1:$port"
