#!/usr/bin/env bash
# Local PostgreSQL for the tests and the worker: installs it from Debian's packages when missing,
# starts it on 127.0.0.1:5432, creates the role and database velrero (password velrero) when
# missing, then loads the schema and every stubs/*.sql. Safe to run again; never asks for input.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q postgresql
fi

version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$version main"; then
  pg_createcluster "$version" main --port 5432
fi
if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" {print $4}' | grep -q online; then
  pg_ctlcluster "$version" main start
fi
for _ in $(seq 1 30); do
  pg_isready -q -h 127.0.0.1 -p 5432 && break
  sleep 1
done

as_postgres() { runuser -u postgres -- psql -p 5432 -v ON_ERROR_STOP=1 -qtA "$@" </dev/null; }
if [ -z "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'velrero'")" ]; then
  as_postgres -c "CREATE ROLE velrero LOGIN PASSWORD 'velrero'"
fi
if [ -z "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'velrero'")" ]; then
  as_postgres -c "CREATE DATABASE velrero OWNER velrero"
fi

shopt -s nullglob
for file in Velrero.Data/sql/velrero.sql stubs/*.sql; do
  PGPASSWORD=velrero PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -p 5432 -U velrero -d velrero -v ON_ERROR_STOP=1 -q -f "$file" </dev/null
done
echo "PostgreSQL ready on 127.0.0.1:5432, database velrero."
