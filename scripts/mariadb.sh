#!/usr/bin/env bash
# Installs (if missing) and starts the MariaDB server that the project uses in place of SQL
# Server, on 127.0.0.1:3307 with its data under .mariadb/, then creates the login that
# src/appsettings.json names and applies src/Database/schema.sql. Safe to run again.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data="$root/.mariadb"
sock="$data/mysqld.sock"
port=3307

if ! command -v mariadbd >/dev/null && ! [ -x /usr/sbin/mariadbd ]; then
    sudo_cmd=""; [ "$(id -u)" -eq 0 ] || sudo_cmd="sudo"
    $sudo_cmd apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $sudo_cmd apt-get install -y -qq mariadb-server >/dev/null
fi
PATH="$PATH:/usr/sbin"

if ! mariadb-admin --socket="$sock" ping >/dev/null 2>&1; then
    if ! [ -d "$data/db/mysql" ]; then
        mkdir -p "$data"
        mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$data/db" --auth-root-authentication-method=socket >/dev/null
    fi
    mariadbd --no-defaults --user="$(id -un)" --datadir="$data/db" --socket="$sock" \
        --bind-address=127.0.0.1 --port=$port --pid-file="$data/mysqld.pid" \
        --log-error="$data/error.log" --character-set-server=utf8mb4 --collation-server=utf8mb4_uca1400_as_ci \
        >/dev/null 2>&1 &
    for _ in $(seq 1 60); do
        mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break
        sleep 0.5
    done
fi

# The login and database names come from the connection string in appsettings.json.
conn=$(python3 -c "import json;print(json.load(open('$root/src/appsettings.json'))['ConnectionStrings']['Server'])")
field() { python3 -c "import sys;print(dict(p.split('=',1) for p in sys.argv[1].split(';') if p)[sys.argv[2]])" "$conn" "$1"; }
user=$(field "User ID"); password=$(field Password)

mariadb --socket="$sock" <<SQL
CREATE DATABASE IF NOT EXISTS dbo CHARACTER SET utf8mb4 COLLATE utf8mb4_uca1400_as_ci;
CREATE DATABASE IF NOT EXISTS StorageProcedures CHARACTER SET utf8mb4 COLLATE utf8mb4_uca1400_as_ci;
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$password';
GRANT ALL ON dbo.* TO '$user'@'127.0.0.1';
GRANT ALL ON StorageProcedures.* TO '$user'@'127.0.0.1';
SQL
mariadb --socket="$sock" dbo < "$root/src/Database/schema.sql"
