#!/usr/bin/env bash
# Starts MariaDB, fastcgi-mono-server4 serving src/, and nginx on 127.0.0.1:8080, in the foreground.
source "$(dirname "$0")/common.sh"
install_missing
build
cleanup() { [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null; kill "${FCGI:-}" 2>/dev/null; stop_db; }
trap cleanup EXIT
trap 'exit 0' INT TERM
start_db
fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9001 --printlog=false >"$RUN/fastcgi.log" 2>&1 &
FCGI=$!
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN; fastcgi_temp_path $RUN; proxy_temp_path $RUN; uwsgi_temp_path $RUN; scgi_temp_path $RUN;
  client_max_body_size 64m;
  server {
    listen 127.0.0.1:8080;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 300;
      fastcgi_pass 127.0.0.1:9001;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf"
echo "PayrollServer listening on http://127.0.0.1:8080/"
wait $FCGI
