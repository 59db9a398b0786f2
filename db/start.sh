#!/usr/bin/env bash
# Starts a local PostgreSQL on 127.0.0.1 for the program and its tests, with role app_user and
# database dbwork, and loads db/schema.sql afresh. A server this script already started is reused.
set -euo pipefail
cd "$(dirname "$0")"

port=5433
data=/tmp/praktika-pgdata
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)

# PostgreSQL refuses to run as root, so root runs it as the postgres user.
as_pg=()
if [ "$(id -u)" = 0 ]; then
    as_pg=(runuser -u postgres --)
fi

if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    [ "$(id -u)" = 0 ] && chown postgres "$data"
    # Local socket logins are trusted so this script can set up roles; TCP logins need a password.
    "${as_pg[@]}" "$bin/initdb" -D "$data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi

if ! "${as_pg[@]}" "$bin/pg_ctl" -D "$data" status >/dev/null; then
    "${as_pg[@]}" "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
        -o "-p $port -c listen_addresses=127.0.0.1 -k /tmp" start >/dev/null
fi

psql=(psql -X -q -v ON_ERROR_STOP=1 -h /tmp -p "$port")
"${psql[@]}" -U postgres -d postgres <<'SQL'
select 'create role app_user login password ''app_user'''
where not exists (select from pg_roles where rolname = 'app_user') \gexec
select 'create database dbwork owner app_user'
where not exists (select from pg_database where datname = 'dbwork') \gexec
SQL
"${psql[@]}" -U app_user -d dbwork -f schema.sql
