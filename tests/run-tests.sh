#!/usr/bin/env bash
# Builds and runs the tests. Starts the local PostgreSQL cluster when it isn't running, and makes
# the test role and database (worksheets / worksheets_test) when they are missing.
set -euo pipefail
cd "$(dirname "$0")/.."

read -r pg_version pg_cluster _ pg_status _ < <(pg_lsclusters -h | head -n 1)
if [ "$pg_status" != "online" ]; then
    pg_ctlcluster "$pg_version" "$pg_cluster" start
fi

psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
if [ -z "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'worksheets'")" ]; then
    psql_admin "CREATE ROLE worksheets LOGIN PASSWORD 'worksheets'"
fi
if [ -z "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'worksheets_test'")" ]; then
    psql_admin "CREATE DATABASE worksheets_test OWNER worksheets"
fi

dotnet test tests/TorteVan.Worksheets.WebApi.Tests 2>&1 | tee /tmp/worksheets-test.log
# The same summary as a plain 'N passed, N failed' line.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/worksheets-test.log
