#!/usr/bin/env bash
# Installs (apt-get) what is missing and starts the services that the API and its tests need, each only
# when it is not already answering:
#   MariaDB   127.0.0.1:3306  database `ekyc` (utf8mb4), user ekyc / ekyc-local
#   Redis 7   127.0.0.1:6379
#   SMTP sink 127.0.0.1:2525  stubs/SmtpSink, writes each message as a .eml file into /tmp/ekyc-smtp-sink
# Runs as root on Debian 12; safe to run again.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."
export PATH="$PATH:/usr/local/sbin:/usr/sbin:/sbin"
export DEBIAN_FRONTEND=noninteractive

SMTP_PORT=2525
SMTP_DIR=/tmp/ekyc-smtp-sink
SMTP_LOG=/tmp/ekyc-smtp-sink.log
REDIS_LOG=/tmp/ekyc-redis.log
DB_NAME=ekyc
DB_USER=ekyc
DB_PASS=ekyc-local

log() { echo "services: $*"; }

# wait_for SECONDS DESCRIPTION COMMAND...: polls COMMAND every half second.
wait_for() {
    local seconds=$1 what=$2; shift 2
    local tries=$((seconds * 2))
    until "$@" >/dev/null 2>&1; do
        tries=$((tries - 1))
        if [ "$tries" -le 0 ]; then
            log "$what did not answer within ${seconds}s" >&2
            return 1
        fi
        sleep 0.5
    done
}

port_open() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$1" 2>/dev/null; }
# Exit status 0 whenever the server answers, even when it refuses the (absent) credentials.
mariadb_up() { mariadb-admin --protocol=tcp -h 127.0.0.1 -P 3306 --connect-timeout=2 ping; }
redis_up() { [ "$(redis-cli -h 127.0.0.1 -p 6379 ping 2>/dev/null)" = "PONG" ]; }

# --- packages ---------------------------------------------------------------------------------------
missing=()
for pkg in mariadb-server mariadb-client redis-server redis-tools; do
    dpkg-query -W -f='${Status}' "$pkg" 2>/dev/null | grep -q "install ok installed" || missing+=("$pkg")
done
if [ "${#missing[@]}" -gt 0 ]; then
    log "installing ${missing[*]}"
    apt-get update -q
    apt-get install -y -q "${missing[@]}"
fi

# --- MariaDB ----------------------------------------------------------------------------------------
if mariadb_up >/dev/null 2>&1; then
    log "MariaDB already answering on 127.0.0.1:3306"
else
    log "starting MariaDB"
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    if ! setsid service mariadb start; then
        log "service mariadb start failed; starting mysqld_safe"
        nohup mysqld_safe --bind-address=127.0.0.1 --port=3306 </dev/null >/tmp/ekyc-mysqld_safe.log 2>&1 &
    fi
    wait_for 60 MariaDB mariadb_up
    log "MariaDB up"
fi

# --- Redis ------------------------------------------------------------------------------------------
if redis_up; then
    log "Redis already answering on 127.0.0.1:6379"
else
    log "starting Redis"
    # --dir keeps a snapshot, if any, out of the work tree.
    redis-server --daemonize yes --bind 127.0.0.1 --port 6379 --dir /tmp --logfile "$REDIS_LOG" </dev/null
    wait_for 30 Redis redis_up
    log "Redis up"
fi

# --- SMTP sink --------------------------------------------------------------------------------------
if port_open "$SMTP_PORT"; then
    log "SMTP sink already answering on 127.0.0.1:$SMTP_PORT"
else
    log "building and starting the SMTP sink"
    dotnet build stubs/SmtpSink/SmtpSink.csproj -c Release -nologo -v q
    mkdir -p "$SMTP_DIR"
    setsid nohup dotnet stubs/SmtpSink/bin/Release/net10.0/SmtpSink.dll "$SMTP_PORT" "$SMTP_DIR" \
        </dev/null >"$SMTP_LOG" 2>&1 &
    if ! wait_for 30 "SMTP sink" port_open "$SMTP_PORT"; then
        cat "$SMTP_LOG" >&2
        exit 1
    fi
    log "SMTP sink up on 127.0.0.1:$SMTP_PORT, mail in $SMTP_DIR (log $SMTP_LOG)"
fi

# --- database and user ------------------------------------------------------------------------------
mariadb --protocol=socket -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASS';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'localhost';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'127.0.0.1';
SQL
mariadb --protocol=tcp -h 127.0.0.1 -P 3306 -u "$DB_USER" -p"$DB_PASS" "$DB_NAME" -e 'SELECT 1' >/dev/null
log "database \`$DB_NAME\` ready for $DB_USER on 127.0.0.1:3306"
