#!/usr/bin/env bash
# Installs and starts the local services that stand in for the outside ones, all on 127.0.0.1:
#   Redis over TLS :6380 (password local-redis-password), Azurite blob :10000 and table :10002,
#   licence-portal stand-in :8091 (always 403), the sign-in stand-in's files over https :8443 (.local/signin/www),
#   slapd :3389 (Active Directory's place, seeded from stubs/ActiveDirectory/directory.ldif),
#   and the site: nginx :8080 -> fastcgi-mono-server4 :9000 for GUI/Web/.
# TLS certificates come from a local CA in .local/pki/ (made once, trusted by the system and by Mono).
# State (pids, logs, data, generated configs) lives in .local/ at the repo root.
# Usage: stubs/services.sh install   Debian packages, azurite (npm), local CA and its trust (root)
#        stubs/services.sh start     Redis, Azurite, slapd, nginx (8091, 8443, 8080), each unless its port already listens
#        stubs/services.sh site      as start, plus fastcgi-mono-server4 for the site on :9000
#        stubs/services.sh stop [N]  stops what .local/started lists (after its first N lines), by pid
set -euo pipefail
R=$(cd "$(dirname "$0")/.." && pwd)
S=$R/.local
PKI=$S/pki
SITE=${SITE:-$R/GUI/Web}
CA_SYS=/usr/local/share/ca-certificates/meldevia-local-ca.crt
PKGS="mono-devel mono-fastcgi-server4 nginx-light redis-server libsqlite3-dev openssl xxd ca-certificates-mono slapd ldap-utils libmono-ldap4.0-cil"
AD=$R/stubs/ActiveDirectory

pki() { # local CA (kept once made: a replaced CA breaks Mono's store) + server cert, trusted by the system and Mono's btls store
    mkdir -p "$PKI" && cd "$PKI"
    if [ ! -s ca.crt ] || [ ! -s ca.key ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
            -subj "/CN=Meldevia Local Test CA $(date +%Y%m%d%H%M%S)" -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" -addext "subjectKeyIdentifier=hash" 2>/dev/null
        rm -f server.crt
    fi
    if [ ! -s server.crt ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1; then
        openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
        printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
            "extendedKeyUsage=serverAuth" "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1" \
            "subjectKeyIdentifier=hash" "authorityKeyIdentifier=keyid,issuer" >server.ext
        openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
            -extfile server.ext -out server.crt 2>/dev/null
    fi
    if ! cmp -s ca.crt "$CA_SYS" || [ ! -e "/usr/share/.mono/new-certs/Trust/$(openssl x509 -in ca.crt -noout -subject_hash).0" ]; then
        install -m 644 ca.crt "$CA_SYS"
        update-ca-certificates >/dev/null 2>&1     # its mono-keystore hook runs cert-sync
        cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null   # the whole bundle, never one file
        echo "local CA $PKI/ca.crt trusted (system bundle and Mono)"
    fi
    cd "$R"
}

up() { grep -qiE ":$(printf %04X "$1") [0-9a-f]+:0000 0A" /proc/net/tcp /proc/net/tcp6 2>/dev/null; }   # PORT is listening
alive() { [ -e "/proc/$1" ] && ! grep -q '^State:.*Z' "/proc/$1/status" 2>/dev/null; }

run() { # run NAME PORT COMMAND...: starts COMMAND in the background unless PORT listens, then waits for PORT
    local name=$1 port=$2 pid i
    shift 2
    if up "$port"; then echo "$name: :$port already listening, left as is"; return; fi
    setsid "$@" >"$S/logs/$name.log" 2>&1 </dev/null &
    pid=$!
    echo "$name $pid" >>"$S/started"
    for i in $(seq 300); do
        if up "$port"; then echo "$name: :$port up (pid $pid)"; return; fi
        alive "$pid" || break
        sleep 0.2
    done
    echo "$name did not come up on :$port; $S/logs/$name.log says:" >&2
    tail -n 20 "$S/logs/$name.log" >&2
    exit 1
}

nginx_run() { # nginx_run NAME PORT 'server block': one nginx per port, config and temp dirs in .local/nginx/NAME/
    local d=$S/nginx/$1
    mkdir -p "$d"
    cat >"$d/nginx.conf" <<EOF
daemon off; worker_processes 1; pid $d/nginx.pid; error_log $S/logs/$1.error.log;
events { worker_connections 256; }
http {
    include /etc/nginx/mime.types; default_type application/octet-stream; access_log $S/logs/$1.access.log;
    client_body_temp_path $d/body; proxy_temp_path $d/proxy; fastcgi_temp_path $d/fastcgi;
    uwsgi_temp_path $d/uwsgi; scgi_temp_path $d/scgi;
    $3
}
EOF
    run "$1" "$2" nginx -e "$S/logs/$1.error.log" -p "$d/" -c "$d/nginx.conf"
}

start() {
    mkdir -p "$S/logs" "$S/redis" "$S/azurite"
    pki
    run redis 6380 redis-server --bind 127.0.0.1 --port 0 --tls-port 6380 --tls-cert-file "$PKI/server.crt" \
        --tls-key-file "$PKI/server.key" --tls-auth-clients no --requirepass local-redis-password \
        --save '' --appendonly no --dir "$S/redis"
    # slapd in on-premises AD's place: a new directory on each start (config and data in .local/slapd/), seeded once it
    # listens; a search from the empty base (LDAP://localhost:3389) covers the domain, as LDAP://DOMAIN does in AD.
    if ! up 3389; then
        rm -rf "$S/slapd" && mkdir -p "$S/slapd/data"
        printf '%s\n' "include /etc/ldap/schema/core.schema" "include /etc/ldap/schema/cosine.schema" \
            "include /etc/ldap/schema/inetorgperson.schema" "include $AD/ad.schema" "modulepath /usr/lib/ldap" \
            "moduleload back_mdb" "moduleload memberof" "pidfile $S/slapd/slapd.pid" "defaultsearchbase dc=meldevia,dc=local" \
            "database mdb" "suffix dc=meldevia,dc=local" "rootdn cn=admin,dc=meldevia,dc=local" "rootpw local-ldap-password" \
            "directory $S/slapd/data" "overlay memberof" "memberof-group-oc group" >"$S/slapd/slapd.conf"
        run slapd 3389 slapd -d 0 -h ldap://127.0.0.1:3389/ -f "$S/slapd/slapd.conf"
        ldapadd -x -H ldap://127.0.0.1:3389/ -D cn=admin,dc=meldevia,dc=local -w local-ldap-password -f "$AD/directory.ldif" >/dev/null
    else
        echo "slapd: :3389 already listening, left as is"
    fi
    run azurite-blob 10000 azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$S/azurite" \
        --disableTelemetry --loose --skipApiVersionCheck
    run azurite-table 10002 azurite-table --tableHost 127.0.0.1 --tablePort 10002 --location "$S/azurite" \
        --disableTelemetry --loose --skipApiVersionCheck
    nginx_run licence-portal 8091 "include $R/stubs/licence-portal/licence-portal.conf;"
    "$R/stubs/signin/signin.sh" setup >/dev/null
    nginx_run signin 8443 "server { listen 127.0.0.1:8443 ssl; ssl_certificate $PKI/server.crt;
        ssl_certificate_key $PKI/server.key; ssl_protocols TLSv1.2 TLSv1.3; default_type application/json;
        root $R/.local/signin/www; }"
    nginx_run site 8080 "server { listen 127.0.0.1:8080; client_max_body_size 100m; location / {
        root $SITE; fastcgi_pass 127.0.0.1:9000; include /etc/nginx/fastcgi_params; fastcgi_read_timeout 300s;
        fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; } }"
}

case "${1:-}" in
install)
    missing=
    for p in $PKGS; do
        dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        echo "slapd slapd/no_configuration boolean true" | debconf-set-selections   # no system directory: start makes its own
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
    fi
    command -v azurite-blob >/dev/null && command -v azurite-table >/dev/null || npm install -g azurite
    pki
    ;;
start) start ;;
site)
    [ -f "$SITE/Web.config" ] || { echo "no Web.config in $SITE (build first)" >&2; exit 1; }
    start
    run fastcgi 9000 env MONO_TRACE_LISTENER=Console.Out fastcgi-mono-server4 "/applications=/:$SITE/" /socket=tcp:127.0.0.1:9000 /printlog /loglevels=Standard
    ;;
stop)
    n=${2:-0}
    [ -f "$S/started" ] || exit 0
    tail -n "+$((n + 1))" "$S/started" | tac | while read -r name pid; do
        kill "$pid" 2>/dev/null || continue
        for i in $(seq 50); do alive "$pid" || break; sleep 0.2; done
        alive "$pid" && kill -9 "$pid"
        echo "stopped $name (pid $pid)"
    done
    head -n "$n" "$S/started" >"$S/started.new" && mv "$S/started.new" "$S/started"
    ;;
*) sed -n '2,11p' "$0" >&2; exit 2 ;;
esac
