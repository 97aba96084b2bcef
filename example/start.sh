#!/usr/bin/env bash
# Serves the example site (or the site folder given as $1) on 127.0.0.1:${PORT:-8080}:
# Mono's FastCGI ASP.NET server behind nginx, as the host runs the module.
set -e
SITE=$(cd "${1:-$(dirname "$0")}" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1000))}
RUN=${RUN_DIR:-$(mktemp -d)}
mkdir -p "$RUN"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/body; fastcgi_temp_path $RUN/fastcgi; proxy_temp_path $RUN/proxy;
    uwsgi_temp_path $RUN/uwsgi; scgi_temp_path $RUN/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT > "$RUN/mono.log" 2>&1 &
MONO=$!
trap 'kill $MONO 2>/dev/null' EXIT
echo "Serving $SITE at http://127.0.0.1:$PORT/Default.aspx"
nginx -c "$RUN/nginx.conf"
