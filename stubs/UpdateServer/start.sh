#!/bin/sh
# Starts the stand-in update server: start.sh <site folder> [port, 8443]; stop with
# nginx -c <site folder>.nginx.conf -s stop.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"; site=$(cd "$1" && pwd); port=${2:-8443}
sed -e "s|@SITE@|$site|g" -e "s|@CERTS@|$here/../certs|g" -e "s|@PORT@|$port|g" -e "s|@PLAIN@|$((port + 1))|g" "$here/nginx.conf" > "$site.nginx.conf"
nginx -c "$site.nginx.conf"
