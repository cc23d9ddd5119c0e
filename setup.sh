#!/usr/bin/env bash
# Installs what the service needs (Debian packages), builds it, and prepares PostgreSQL and the
# Mono registry. Running it twice works.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
PGPASSWORD_VALUE=velvetra
WEBSERVICE_PASSWORD=velvetra-ws

export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light postgresql python3-aiosmtpd curl >/dev/null
command -v npm >/dev/null || apt-get install -y -qq nodejs npm >/dev/null
# Debian's own nginx service would hold port 80, which the station socket needs (start.sh runs
# its own nginx on 127.0.0.1:8080)
systemctl disable --now nginx >/dev/null 2>&1 || { service nginx stop; update-rc.d nginx disable; } >/dev/null 2>&1 || true
# the local S3 stand-in (@20minutes/s3rver, from npm)
npm install --prefix "$ROOT/stubs/s3" --no-audit --no-fund --silent

# PostgreSQL: the cluster, the postgres password, the business database and its schema
PGVERSION=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$PGVERSION" main start 2>/dev/null || true
until su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD '$PGPASSWORD_VALUE'\""
if [ "$(su postgres -c "psql -qtAc \"select 1 from pg_database where datname='VelveTra_BusinessesA'\"")" != "1" ]; then
    su postgres -c "createdb VelveTra_BusinessesA"
fi
su postgres -c "psql -q -d VelveTra_BusinessesA -f '$ROOT/src/BusinessService/App_Data/schema.sql'" </dev/null

# Mono keeps Registry.LocalMachine under /etc/mono/registry
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\VelveTra\\Postgres\"); k.SetValue(\"password\", \"$PGPASSWORD_VALUE\"); k.Close(); k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\VelveTra\\Business\\WebService\"); k.SetValue(\"password\", \"$WEBSERVICE_PASSWORD\"); k.Close();"

dotnet build -nologo -v q "$ROOT/src/BusinessService/BusinessService.csproj"
