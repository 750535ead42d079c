#!/usr/bin/env bash
# Runs the worker on this machine against the stand-in shop: the local PostgreSQL, the worker's
# settings that point it at the stand-in, stubs/ShopSite serving stubs/shop in the background, then
# the worker with the flag given (--console or --service). ShopSite stops when the worker ends.
set -euo pipefail
cd "$(dirname "$0")/.."
mode="${1:---console}"

bash scripts/local-db.sh
PGPASSWORD=velrero psql -h 127.0.0.1 -p 5432 -U velrero -d velrero -v ON_ERROR_STOP=1 -q -f stubs/shop/worker-settings.sql </dev/null

dotnet build stubs/ShopSite/ShopSite.csproj -nologo -v q
dotnet build Velrero.Worker.WebSync/Velrero.Worker.WebSync.csproj -nologo -v q

dotnet stubs/ShopSite/bin/Debug/net10.0/ShopSite.dll stubs/shop 5180 5181 &
shop=$!
trap 'kill "$shop" 2>/dev/null || true' EXIT
for _ in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/5180) 2>/dev/null && break
  sleep 1
done

Velrero.Worker.WebSync/bin/Debug/net10.0/Velrero.Worker.WebSync "$mode"
