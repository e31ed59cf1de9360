# Installs (by package name) and starts on 127.0.0.1 the services the program and its tests use:
# Redis (cache, one-time codes) and Azurite (Azure Table and Blob storage, accounts kamari and
# pyrgos), then creates the tables and containers the storage code uses. Sourced by start.sh,
# test.sh and .ci/run after scripts/env.sh.

apt_install() {
  local missing=()
  for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  [ ${#missing[@]} -eq 0 ] && return 0
  apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
}

wait_for_port() {
  for _ in $(seq 1 60); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "nothing answers on 127.0.0.1:$1" >&2
  return 1
}

start_redis() {
  apt_install redis-server || return 1
  if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
    redis-server --bind 127.0.0.1 --port 6379 --save "" --appendonly no --daemonize yes >/dev/null || return 1
  fi
  wait_for_port 6379
}

start_azurite() {
  # The attachment storage names its account by the first label of its host, as in production. The
  # blob port is not one of the emulator's usual ports, which the storage client would read as a
  # path-style address.
  grep -q "kamari.blob.storage.test" /etc/hosts || echo "127.0.0.1 kamari.blob.storage.test" >> /etc/hosts
  mkdir -p "$ZENRILIN_RUN_DIR/azurite-data"
  if [ ! -x "$ZENRILIN_RUN_DIR/node_modules/.bin/azurite" ]; then
    npm install --silent --no-audit --no-fund --prefix "$ZENRILIN_RUN_DIR" azurite@3 @azure/data-tables@13 @azure/storage-blob@12 >/dev/null || return 1
  fi
  if ! (echo > /dev/tcp/127.0.0.1/10002) 2>/dev/null; then
    AZURITE_ACCOUNTS="kamari:$ZENRILIN_PRIVATE_STORAGE_ACCOUNT_KEY;pyrgos:$ZENRILIN_PUBLIC_BLOB_ACCOUNT_KEY" \
      nohup "$ZENRILIN_RUN_DIR/node_modules/.bin/azurite" --silent --loose --skipApiVersionCheck \
      --location "$ZENRILIN_RUN_DIR/azurite-data" --blobHost 127.0.0.1 --blobPort 10500 --queueHost 127.0.0.1 --tableHost 127.0.0.1 \
      > "$ZENRILIN_RUN_DIR/azurite.log" 2>&1 &
  fi
  wait_for_port 10500 && wait_for_port 10002 || return 1
  NODE_PATH="$ZENRILIN_RUN_DIR/node_modules" node scripts/provision-storage.js
}

# The databases that apps connect to: MariaDB (the MySQL provider) and PostgreSQL, each with the
# user ZENRILIN_DB_USER / ZENRILIN_DB_PASSWORD, allowed to create databases.
start_mariadb() {
  apt_install mariadb-server || return 1
  if ! (echo > /dev/tcp/127.0.0.1/3306) 2>/dev/null; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    nohup mysqld_safe --bind-address=127.0.0.1 --port=3306 > "$ZENRILIN_RUN_DIR/mariadb.log" 2>&1 &
  fi
  wait_for_port 3306 || return 1
  mariadb -uroot -e "CREATE USER IF NOT EXISTS '$ZENRILIN_DB_USER'@'%' IDENTIFIED BY '$ZENRILIN_DB_PASSWORD';
    GRANT ALL PRIVILEGES ON *.* TO '$ZENRILIN_DB_USER'@'%' WITH GRANT OPTION;"
}

start_postgres() {
  apt_install postgresql || return 1
  local version; version=$(ls /usr/lib/postgresql | sort -n | tail -1)
  if ! (echo > /dev/tcp/127.0.0.1/5432) 2>/dev/null; then
    pg_ctlcluster "$version" main start || return 1
  fi
  wait_for_port 5432 || return 1
  su postgres -c "psql -q -c \"DO \\\$\\\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$ZENRILIN_DB_USER') THEN
    CREATE ROLE \\\"$ZENRILIN_DB_USER\\\" LOGIN SUPERUSER PASSWORD '$ZENRILIN_DB_PASSWORD'; END IF; END \\\$\\\$;\"" >/dev/null
}

start_standins() {
  if ! (echo > /dev/tcp/127.0.0.1/5090) 2>/dev/null; then
    dotnet build -v q -nologo stubs/StandIns >/dev/null || return 1
    nohup dotnet run --no-build --project stubs/StandIns --urls "$ZENRILIN_STANDINS_URL" > "$ZENRILIN_RUN_DIR/standins.log" 2>&1 &
  fi
  wait_for_port 5090
}

start_services() {
  start_redis && start_azurite && start_mariadb && start_postgres && start_standins
}
