#!/bin/sh
# Starts the stand-in official site: start.sh [folder, stubs/OfficialSite/www]. It maps
# quarivik.example to 127.0.0.1 in /etc/hosts, trusts stubs/certs/ca.pem in the system store and in
# Mono's (cert-sync), and serves the folder with nginx on 127.0.0.1:443. Stop it with
# nginx -c <folder>.nginx.conf -s stop.
set -e
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${1:-$here/www}" && pwd)
grep -q " quarivik.example" /etc/hosts || echo "127.0.0.1 quarivik.example" >> /etc/hosts
if ! cmp -s "$here/../certs/ca.pem" /usr/local/share/ca-certificates/quarivik-standin.crt; then
  cp "$here/../certs/ca.pem" /usr/local/share/ca-certificates/quarivik-standin.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
sed -e "s|@SITE@|$site|g" -e "s|@CERTS@|$here/../certs|g" "$here/nginx.conf" > "$site.nginx.conf"
nginx -c "$site.nginx.conf"
