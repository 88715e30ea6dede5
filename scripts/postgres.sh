#!/usr/bin/env bash
# Installs Debian's PostgreSQL where it is missing, starts it on localhost:5432 and makes sure the
# role that the cloud stand-in and the tests use exists (telririx / telririx, may create databases).
set -euo pipefail

if ! command -v pg_lsclusters >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

read -r version cluster status <<<"$(pg_lsclusters -h | awk 'NR==1 {print $1, $2, $4}')"
if [ "$status" != "online" ]; then
    pg_ctlcluster "$version" "$cluster" start
fi

for _ in $(seq 1 30); do
    su postgres -c "pg_isready -q -h localhost" && break
    sleep 1
done

su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'telririx'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE ROLE telririx LOGIN PASSWORD 'telririx' CREATEDB\""
