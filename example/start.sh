#!/usr/bin/env bash
# Starts the example site on http://127.0.0.1:8080: builds the library into bin/, makes shop.db from schema.sql
# when it is missing, and runs fastcgi-mono-server4 behind nginx; both end when this script is stopped.
set -e
cd "$(dirname "$0")"
dotnet build ../src -o bin
[ -f shop.db ] || sqlite3 shop.db < schema.sql
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 & fastcgi=$!
nginx -p "$PWD" -c nginx.conf -g "daemon off;" & web=$!
trap 'kill $fastcgi $web 2>/dev/null' EXIT
trap exit INT TERM
wait -n
