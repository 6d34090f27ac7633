#!/usr/bin/env bash
# Stand-in web API server (see src/Program.cs): sets it up on this machine, starts and stops it.
#   webapi.sh setup         makes a local certificate authority and a server certificate for the host
#                           names below, trusts the authority (update-ca-certificates, which also runs
#                           Mono's cert-sync) and maps the host names to 127.0.0.1 in /etc/hosts
#   webapi.sh start <data>  starts the server on 127.0.0.1:443, answering from the data folder <data>
#   webapi.sh stop          stops the server and takes the host names out of /etc/hosts again
# Run it as root (port 443, /etc/hosts, the trust store). Certificates, pid and log stay in state/.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
STATE="$HERE/state"
# The remote hosts whose addresses the program and Google's library (its ID tokens' keys) name.
HOSTS="login.microsoftonline.com graph.microsoft.com oauth2.googleapis.com admin.googleapis.com accounts.google.com www.googleapis.com"
MARK="# WebApiServer stand-in"

unmap_hosts() {
    grep -v "$MARK" /etc/hosts > "$STATE/hosts" || true
    cat "$STATE/hosts" > /etc/hosts
}

case "${1:-}" in
setup)
    mkdir -p "$STATE"
    cd "$STATE"
    if [ ! -f ca.key ]; then
        # Each authority has its own name: Mono's cert-sync loses a new one that has an old one's name.
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=WebApiServer stand-in CA $(date +%Y%m%d%H%M%S)" \
            -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
            -keyout ca.key -out ca.crt
    fi
    openssl req -newkey rsa:2048 -nodes -subj "/CN=${HOSTS%% *}" -keyout server.key -out server.csr
    # localhost too: the addresses that rules and settings give (JAMF, PowerSchool, OneRoster) point there.
    printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(printf 'DNS:%s,' $HOSTS localhost | sed 's/,$//')" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.crt
    # Mono reads only the older PKCS#12 encryption.
    openssl pkcs12 -export -inkey server.key -in server.crt -passout pass: \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out server.pfx
    cp ca.crt /usr/local/share/ca-certificates/webapiserver-ca.crt
    update-ca-certificates
    unmap_hosts
    echo "127.0.0.1 $HOSTS $MARK" >> /etc/hosts
    ;;
start)
    DATA="$(cd "${2:?give the data folder}" && pwd)"
    [ -f "$STATE/server.pfx" ] || { echo "Run '$0 setup' first." >&2; exit 1; }
    nohup mono "$HERE/bin/WebApiServer.exe" "$DATA" "$STATE/server.pfx" > "$STATE/server.log" 2>&1 &
    echo $! > "$STATE/server.pid"
    for _ in $(seq 50); do
        grep -q Listening "$STATE/server.log" && { cat "$STATE/server.log"; exit 0; }
        kill -0 "$(cat "$STATE/server.pid")" 2> /dev/null || break
        sleep 0.2
    done
    cat "$STATE/server.log" >&2
    exit 1
    ;;
stop)
    if [ -f "$STATE/server.pid" ]; then
        PID="$(cat "$STATE/server.pid")"
        kill "$PID" 2> /dev/null || true
        # Wait until it has ended, so that a start right after finds port 443 free.
        for _ in $(seq 50); do kill -0 "$PID" 2> /dev/null || break; sleep 0.2; done
        rm "$STATE/server.pid"
    fi
    mkdir -p "$STATE"
    unmap_hosts
    ;;
*)
    echo "Usage: $0 setup | start <data folder> | stop" >&2
    exit 2
    ;;
esac
