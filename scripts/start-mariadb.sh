#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it on this machine with
# lower_case_table_names=1 (DefinedList and definedlist name one table), and creates the
# database and user of the default CRM_MARIADB connection string. It listens on loopback only.
set -euo pipefail

DATA_DIR=${MARIADB_DATA_DIR:-/var/tmp/crm-mariadb}
SOCKET=$DATA_DIR/mariadb.sock
PORT=${MARIADB_PORT:-3306}

if ! command -v mariadbd >/dev/null; then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi

if ! mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1; then
	if [ ! -d "$DATA_DIR/mysql" ]; then
		mkdir -p "$DATA_DIR"
		chown mysql:mysql "$DATA_DIR"
		mariadb-install-db --user=mysql --datadir="$DATA_DIR" --lower-case-table-names=1 >/dev/null
	fi
	mariadbd --user=mysql --datadir="$DATA_DIR" --socket="$SOCKET" --port="$PORT" \
		--bind-address=localhost --lower-case-table-names=1 --pid-file="$DATA_DIR/mariadb.pid" \
		--log-error="$DATA_DIR/error.log" >>"$DATA_DIR/stdout.log" 2>&1 </dev/null &
	for _ in $(seq 60); do
		mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1 && break
		sleep 1
	done
fi

mariadb --socket="$SOCKET" -e "
	CREATE DATABASE IF NOT EXISTS crm;
	CREATE USER IF NOT EXISTS 'crm'@'localhost' IDENTIFIED BY 'crm';
	GRANT ALL ON crm.* TO 'crm'@'localhost';"
echo "MariaDB is up on port $PORT (database crm, user crm)."
