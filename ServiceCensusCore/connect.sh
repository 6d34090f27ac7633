#!/usr/bin/env bash
# Starts and stops the web API on this machine: Mono's FastCGI server runs the application of
# this folder (Global.asax, Web.config, bin/) at /connect, behind nginx on 127.0.0.1 with a config of
# its own. Build first (dotnet build Program.sln).
#   connect.sh start [<service logon info file>]   serves http://127.0.0.1:$CONNECT_PORT/connect/
#   connect.sh stop
# CONNECT_PORT (8002) and CONNECT_FASTCGI_PORT (9002) choose the ports; the nginx config, the pids,
# the logs (the program's too, unless MQ_LOG_FOLDER names another folder) and nginx's temporary files
# stay in state/ beside this script (CONNECT_STATE names another folder). The dashboard's script runs this
# one for its own folder (WEB_APP_FOLDER) and path (WEB_APP_PATH).
set -euo pipefail
HERE="${WEB_APP_FOLDER:-$(cd "$(dirname "$0")" && pwd)}"
APP_PATH="${WEB_APP_PATH:-/connect}"
STATE="${CONNECT_STATE:-$HERE/state}"
PORT="${CONNECT_PORT:-8002}"
FASTCGI_PORT="${CONNECT_FASTCGI_PORT:-9002}"

case "${1:-}" in
start)
    mkdir -p "$STATE/logs" "$STATE/temp"
    if [ -n "${2:-}" ]; then
        export MQ_LOGON_INFO_FILE="$(realpath "$2")"
    fi
    export MQ_LOG_FOLDER="${MQ_LOG_FOLDER:-$STATE/logs}"
    cat > "$STATE/nginx.conf" <<CONF
pid $STATE/nginx.pid;
error_log $STATE/logs/nginx-error.log;
events {}
http {
    access_log $STATE/logs/nginx-access.log;
    client_body_temp_path $STATE/temp/client_body;
    fastcgi_temp_path $STATE/temp/fastcgi;
    proxy_temp_path $STATE/temp/proxy;
    uwsgi_temp_path $STATE/temp/uwsgi;
    scgi_temp_path $STATE/temp/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $HERE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
    nohup fastcgi-mono-server4 /applications=$APP_PATH:"$HERE"/ /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > "$STATE/logs/fastcgi.log" 2>&1 &
    echo $! > "$STATE/fastcgi.pid"
    # The FastCGI server takes a few seconds to listen; nginx answers 502 until it does.
    for _ in $(seq 50); do
        (echo > /dev/tcp/127.0.0.1/"$FASTCGI_PORT") 2> /dev/null && break
        sleep 0.2
    done
    nginx -p "$STATE" -c "$STATE/nginx.conf"
    echo "Serving http://127.0.0.1:$PORT$APP_PATH/ (logs in $STATE/logs)"
    ;;
stop)
    if [ -f "$STATE/nginx.pid" ]; then
        nginx -p "$STATE" -c "$STATE/nginx.conf" -s stop || true
    fi
    if [ -f "$STATE/fastcgi.pid" ]; then
        PID="$(cat "$STATE/fastcgi.pid")"
        kill "$PID" 2>/dev/null || true
        # Wait until it has ended, so that a start right after finds its port free.
        for _ in $(seq 50); do kill -0 "$PID" 2> /dev/null || break; sleep 0.2; done
        rm -f "$STATE/fastcgi.pid"
    fi
    ;;
*)
    echo "usage: $0 start [<service logon info file>] | stop" >&2
    exit 2
    ;;
esac
