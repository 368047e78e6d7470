#!/usr/bin/env bash
# Serves the mobile sync site (site/) on http://127.0.0.1:${PORT:-8080}/ with Debian's mono-fastcgi-server4
# behind Debian's nginx-light, both on 127.0.0.1. Ctrl+C or SIGTERM stops both.
set -euo pipefail
site="$(cd "$(dirname "$0")/site" && pwd)"
port="${PORT:-8080}"
fcgi="${FCGI_PORT:-9000}"
run="$(mktemp -d)"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
export MONO_IOMAP=all BRIDATIX_DATA="$site/bin/BridaTix.data.xml"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fcgi" &
fcgi_pid=$!
nginx -c "$run/nginx.conf" -g "daemon off;" &
nginx_pid=$!
trap 'kill $nginx_pid $fcgi_pid 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving $site on http://127.0.0.1:$port/"
wait
