#!/usr/bin/env bash
# Starts the annotation server: fastcgi-mono-server4 on 127.0.0.1:$FCGI_PORT (9000) runs the app folder
# (default src/, built), nginx on 127.0.0.1:$PORT (8080) passes every request to it. Ctrl-C stops both.
# Usage: bash start.sh [app folder]
set -eu
root=$(cd "$(dirname "$0")" && pwd)
app=$(cd "${1:-$root/src}" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
run=$root/.run/$PORT
mkdir -p "$run/logs" "$run/temp"
sed -e "s/@PORT@/$PORT/; s/@FCGI_PORT@/$FCGI_PORT/" "$root/nginx.conf" > "$run/nginx.conf"
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
(cd "$app" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:. /socket=tcp:127.0.0.1:$FCGI_PORT) &
nginx -p "$run" -c "$run/nginx.conf" &
echo "http://127.0.0.1:$PORT/WebForm1.aspx"
wait
