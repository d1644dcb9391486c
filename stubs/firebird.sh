#!/usr/bin/env bash
# Stand-in for the ERP's database server: Debian's Firebird 3.0 on localhost:3050, installed when missing,
# started when not running, with user COREAPI and a database created from erp.sql when the file is missing.
# Usage: stubs/firebird.sh [database file, default /var/lib/firebird/3.0/data/coreapi.fdb]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
db=${1:-/var/lib/firebird/3.0/data/coreapi.fdb}

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server firebird3.0-utils
fi

escuta() { (exec 3<>/dev/tcp/localhost/3050) 2>/dev/null; }
if ! escuta; then
  mkdir -p /run/firebird3.0
  chown firebird:firebird /run/firebird3.0
  su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
  for _ in $(seq 100); do escuta && break; sleep 0.2; done
fi

if [ ! -e "$db" ]; then
  . /etc/firebird/3.0/SYSDBA.password
  { echo "CREATE DATABASE 'localhost:$db' USER 'SYSDBA' PASSWORD '$ISC_PASSWORD' DEFAULT CHARACTER SET UTF8;"
    echo "CREATE OR ALTER USER COREAPI PASSWORD 'coreapi';"
    echo "GRANT CREATE TABLE TO USER COREAPI; GRANT CREATE PROCEDURE TO USER COREAPI; COMMIT;"
    echo "CONNECT 'localhost:$db' USER 'COREAPI' PASSWORD 'coreapi';"
    cat "$here/erp.sql"; } | isql-fb -q -bail
fi
