# Shared by test.sh and start.sh: installs what is missing, builds, runs MariaDB in .run/.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=$ROOT/.run
export MONO_IOMAP=all
mkdir -p "$RUN"

# A value from Web.config's appSettings.
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$ROOT/src/Web.config"; }

install_missing() {
  local missing=()
  for p in mono-complete mariadb-server mono-fastcgi-server4 nginx-light libgdiplus; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  dotnet build "$ROOT/tests/PayrollServer.Tests.csproj" -nologo -v q -clp:ErrorsOnly
}

DB_PORT=$(setting DbPort)
DB_SOCKET=$RUN/mysql.sock
sql() { mariadb --socket="$DB_SOCKET" -uroot "$@"; }

start_db() {
  if [ ! -d "$RUN/mysql" ]; then
    mariadb-install-db --user=root --datadir="$RUN/mysql" --auth-root-authentication-method=socket >/dev/null
  fi
  mariadbd --user=root --datadir="$RUN/mysql" --socket="$DB_SOCKET" --port="$DB_PORT" --bind-address=127.0.0.1 \
    --pid-file="$RUN/mysql.pid" --log-error="$RUN/mysql.log" --skip-log-bin &
  for _ in $(seq 60); do sql -e "select 1" >/dev/null 2>&1 && break; sleep 0.5; done
  local db user pw
  db=$(setting DbName); user=$(setting DbUser); pw=$(setting DbPassword)
  sql -e "CREATE DATABASE IF NOT EXISTS \`$db\`; CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pw'; GRANT ALL ON \`$db\`.* TO '$user'@'127.0.0.1';"
  sql "$db" < "$ROOT/db/schema.sql"
}

stop_db() { [ -f "$RUN/mysql.pid" ] && kill "$(cat "$RUN/mysql.pid")" 2>/dev/null; wait 2>/dev/null || true; }
