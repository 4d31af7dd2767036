#!/bin/bash
# Builds src/ and serves it: fastcgi-mono-server4 hosts the app, nginx answers HTTP on 127.0.0.1:${PORT:-8080}.
set -e
cd "$(dirname "$0")"
dotnet build src/PnP.BLL.csproj
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
user root;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  server {
    listen 127.0.0.1:${PORT:-8080};
    root $PWD/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$run/fastcgi.socket;
    }
  }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=unix:"$run/fastcgi.socket" &
host=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $host $web 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 143' INT TERM
wait -n $host $web
