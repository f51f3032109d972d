#!/usr/bin/env bash
# Builds PhotoLibrary and serves a site folder on 127.0.0.1: nginx in front of fastcgi-mono-server4.
# Usage: ./serve.sh [PORT] [SITE]   (defaults: 8080, example/)
set -eu
root=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
site=$(cd "${2:-$root/example}" && pwd)

dotnet build "$root/src" -c Release -nologo -v q >&2
mkdir -p "$site/bin"
cp "$root/src/bin/Release/net48/PhotoLibrary.dll" "$site/bin/"

tmp=$(mktemp -d)
cat > "$tmp/nginx.conf" <<CONF
user $(id -un);
worker_processes 1;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_body_temp_path $tmp;
    proxy_temp_path $tmp;
    fastcgi_temp_path $tmp;
    uwsgi_temp_path $tmp;
    scgi_temp_path $tmp;
    server {
        listen 127.0.0.1:$port;
        root $site;
        index Default.aspx;
        location ~ \.(aspx|axd)\$ {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$tmp/fcgi.sock;
        }
    }
}
CONF

fastcgi-mono-server4 --applications=/:"$site" --socket=unix:"$tmp/fcgi.sock" >"$tmp/mono.log" 2>&1 &
mono=$!
nginx -e "$tmp/error.log" -p "$tmp" -c "$tmp/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $mono $web 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap 'exit 0' INT TERM
echo "Serving $site on http://127.0.0.1:$port/" >&2
wait
