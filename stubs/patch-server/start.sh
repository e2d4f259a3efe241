#!/bin/sh
# Stand-in for the launcher's patch server: starts nginx (Debian's nginx-light) serving
# stubs/patch-server/files/ on http://127.0.0.1:8765/ (the launcher's address: .../current/).
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p /tmp/launcher-patch-server
if [ -f /tmp/launcher-patch-server/nginx.pid ]; then
    kill "$(cat /tmp/launcher-patch-server/nginx.pid)" 2>/dev/null || true
    sleep 0.5
fi
nginx -p "$here/" -c nginx.conf -e /tmp/launcher-patch-server/error.log
