#!/usr/bin/env bash
# Installs PostgreSQL when it is missing, starts it, and (re)creates the database named by
# REPGESTION_DB (an Npgsql connection string; default below) with db/schema.sql. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
: "${REPGESTION_DB:=Host=localhost;Port=5432;Database=repgestion;Username=repgestion;Password=repgestion}"
setting() { tr ';' '\n' <<<"$REPGESTION_DB" | sed -n "s/^$1=//Ip" | head -n 1; }
DB=$(setting Database); USER_DB=$(setting Username); PASS=$(setting Password); PORT=$(setting Port); PORT=${PORT:-5432}

if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
VERSION=$(pg_lsclusters -h | awk 'NR==1 {print $1}')
if [ -z "$VERSION" ]; then
  VERSION=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
  pg_createcluster "$VERSION" main
fi
# A server killed with the machine leaves the lock of its socket, whose pid a new process may hold.
pg_isready -q -p "$PORT" || rm -f "/var/run/postgresql/.s.PGSQL.$PORT.lock"
pg_ctlcluster "$VERSION" main start 2>/dev/null || pg_ctlcluster "$VERSION" main status >/dev/null

psql_admin() { su postgres -c "PGOPTIONS='--client-min-messages=warning' psql -q -v ON_ERROR_STOP=1 -p $PORT $*"; }
psql_admin "-c \"DROP DATABASE IF EXISTS $DB\""
psql_admin "-c \"DROP ROLE IF EXISTS $USER_DB\""
psql_admin "-c \"CREATE ROLE $USER_DB LOGIN PASSWORD '$PASS'\""
psql_admin "-c \"CREATE DATABASE $DB OWNER $USER_DB\""
PGPASSWORD="$PASS" psql -q -v ON_ERROR_STOP=1 -h localhost -p "$PORT" -U "$USER_DB" -d "$DB" -f schema.sql
echo "database $DB ready"
