#!/usr/bin/env bash
# Starts and stops the dashboard on this machine as the web API's connect.sh does: Mono's FastCGI
# server runs the application of this folder (Global.asax, Web.config, the pages, bin/) at /dashboard,
# behind nginx on 127.0.0.1 with a config of its own. Build first (dotnet build Program.sln).
#   dashboard.sh start [<service logon info file>]   serves http://127.0.0.1:$DASHBOARD_PORT/dashboard/DashBoard.aspx
#   dashboard.sh stop
# DASHBOARD_PORT (8004) and DASHBOARD_FASTCGI_PORT (9004) choose the ports; the nginx config, the pids,
# the logs (the program's too, unless MQ_LOG_FOLDER names another folder) and nginx's temporary files
# stay in state/ beside this script (DASHBOARD_STATE names another folder).
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
WEB_APP_FOLDER="$HERE" WEB_APP_PATH=/dashboard CONNECT_STATE="${DASHBOARD_STATE:-$HERE/state}" \
    CONNECT_PORT="${DASHBOARD_PORT:-8004}" CONNECT_FASTCGI_PORT="${DASHBOARD_FASTCGI_PORT:-9004}" \
    exec "$HERE/../ServiceCensusCore/connect.sh" "$@"
