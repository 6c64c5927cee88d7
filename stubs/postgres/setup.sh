#!/usr/bin/env bash
# Stand-in for the call centre's SQL Server: starts the machine's PostgreSQL cluster, creates the
# role and database that App.config names (zalretia, password zalretia) and loads schema.sql.
# Needs root; installs the Debian packages postgresql, unixodbc and odbc-postgresql when missing.
set -euo pipefail
cd "$(dirname "$0")"
packages="postgresql unixodbc odbc-postgresql"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $packages; }
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q . || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE zalretia LOGIN PASSWORD ''zalretia''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'zalretia')\gexec
SELECT 'CREATE DATABASE zalretia OWNER zalretia' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'zalretia')\gexec
SQL
PGPASSWORD=zalretia psql -q -v ON_ERROR_STOP=1 -h localhost -U zalretia -d zalretia -f schema.sql
