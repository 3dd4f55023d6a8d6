#!/usr/bin/env bash
# Builds BinaryLib and runs its tests against a MariaDB that this script starts on 127.0.0.1.
#   ./test.sh         start the database, run the tests, stop what it started
#   ./test.sh start   start the database with the ppt schema and leave it running
#   ./test.sh stop    stop what "start" left running
set -euo pipefail
cd "$(dirname "$0")"
STATE=${BINARYLIB_STATE:-/tmp/binarylib-db}
DB_PORT=${BINARYLIB_DB_PORT:-3306}
SQL_PORT=${BINARYLIB_SQL_PORT:-14330}
export BINARYLIB_MYSQL=${BINARYLIB_MYSQL:-"server=127.0.0.1;port=$DB_PORT;user id=ppt;password=ppt;database=ppt"}
export BINARYLIB_SQLSERVER=${BINARYLIB_SQLSERVER:-"Server=127.0.0.1,$SQL_PORT;User ID=ppt;Password=ppt;Encrypt=false"}

sql() { mariadb --no-defaults -uroot --socket="$STATE/mariadb.sock" "$@"; }

start() {
  if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
  fi
  stop
  rm -rf "$STATE"
  mkdir -p "$STATE/data"
  mariadb-install-db --no-defaults --user=root --datadir="$STATE/data" >"$STATE/install.log" 2>&1
  /usr/sbin/mariadbd --no-defaults --user=root --datadir="$STATE/data" --socket="$STATE/mariadb.sock" \
    --bind-address=127.0.0.1 --port="$DB_PORT" --skip-name-resolve --lower-case-table-names=1 \
    >"$STATE/mariadbd.log" 2>&1 &
  echo $! >"$STATE/mariadbd.pid"
  for _ in $(seq 120); do
    sql -e "select 1" >/dev/null 2>&1 && break
    sleep 0.5
  done
  sql <src/ppt.sql
  sql -e "CREATE USER 'ppt'@'127.0.0.1' IDENTIFIED BY 'ppt'; GRANT ALL ON ppt.* TO 'ppt'@'127.0.0.1';"
  # The SQL Server stand-in (stubs/SqlServerStandIn) hands every statement to MariaDB.
  dotnet build stubs/SqlServerStandIn -o "$STATE/standin" >"$STATE/standin-build.log"
  dotnet "$STATE/standin/SqlServerStandIn.dll" "$SQL_PORT" "$BINARYLIB_MYSQL" >"$STATE/standin.log" 2>&1 &
  echo $! >"$STATE/standin.pid"
  for _ in $(seq 60); do
    (exec 3<>"/dev/tcp/127.0.0.1/$SQL_PORT") 2>/dev/null && break
    sleep 0.5
  done
  echo "MariaDB runs on 127.0.0.1:$DB_PORT; connection string: $BINARYLIB_MYSQL"
  echo "The SQL Server stand-in runs on 127.0.0.1:$SQL_PORT; connection string: $BINARYLIB_SQLSERVER"
}

stop() {
  for pidfile in "$STATE"/*.pid; do
    [ -f "$pidfile" ] || continue
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$pidfile"
  done
}

case "${1:-test}" in
  start) start ;;
  stop) stop ;;
  test)
    trap stop EXIT
    start
    dotnet test tests/BinaryLib.Tests
    ;;
  *) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
