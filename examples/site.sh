#!/usr/bin/env bash
# examples/site.sh VERSION [stop]
# Assembles the example site of one plug-in version (4, 5, 6 or 7) into $PROCESSMAP_SITES/processmap-siteVERSION (default /tmp)
# (host pages, the plug-in's web content, bin/*.dll of its build, the example's web.config, content,
# language file and map data) and serves it on http://127.0.0.1/ with fastcgi-mono-server4 behind
# nginx. A running instance of any version is stopped first; "stop" only stops. Build first.
set -euo pipefail
cd "$(dirname "$0")/.."
version="${1:?usage: examples/site.sh VERSION [stop]}"
ext=Extensions/ProcessMapExtension
case "$version" in
  4) part=002_ProcessMapEPiServer4 ;;
  5) part=005_ProcessMapEPiServerCMS ;;
  6) part=003_ProcessMapEPiServer6 ;;
  7) part=004_ProcessMapEPiServer7 ext=Plugins/ProcessMap ;;
  *) echo "unknown version $version" >&2; exit 2 ;;
esac
sites="${PROCESSMAP_SITES:-/tmp}"
site=$sites/processmap-site$version
port=$((9000 + version))

# Stop what an earlier run started (only the processes whose ids it wrote down).
for pidfile in "$sites"/processmap-site*/run/*.pid; do
  [ -f "$pidfile" ] || continue
  pid=$(cat "$pidfile")
  if kill -0 "$pid" 2>/dev/null; then
    kill "$pid"
    for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
  fi
  rm -f "$pidfile"
done
[ "${2:-}" = stop ] && exit 0

bin="$part/bin/Debug/net48"
[ -d "$bin" ] || { echo "no build in $bin: run ./build.sh first" >&2; exit 1; }
rm -rf "$site"
mkdir -p "$site/bin" "$site/run/tmp"
cp -r examples/host/. "$site/"
(cd "$part/src" && find . -type f \( -name '*.aspx' -o -name '*.ascx' -o -name '*.asmx' -o -name '*.css' -o -name '*.js' \) \
  -exec cp --parents {} "$site/" \;)
# The web service, style and script are the same for every version: 003's serve a part without its own.
mkdir -p "$site/$ext"
(cd 003_ProcessMapEPiServer6/src/Extensions/ProcessMapExtension && cp -n DataService.asmx ProcessMap.css ProcessMap.js "$site/$ext/")
cp "$bin"/*.dll "$site/bin/"
example="examples/EPiServer$version"
sed "s|@SITE@|$site|g" "$example/web.config" > "$site/web.config"
# An example without its own language file or map files shares EPiServer 6's.
shared() { if [ -e "$example/$1" ]; then echo "$example/$1"; else echo "examples/EPiServer6/$1"; fi; }
cp -r "$example/App_Data" "$(shared lang)" "$site/"
cp -r "$(shared ProcessMapData)" "$site/$ext/"
# The example's other folders (file folders, host pages of its version) go into the site as they are.
find "$example" -mindepth 1 -maxdepth 1 -type d ! -name App_Data ! -name lang ! -name ProcessMapData -exec cp -r {} "$site/" \;

cat > "$site/run/nginx.conf" <<EOF
worker_processes 1;
pid $site/run/nginx.pid;
error_log $site/run/nginx-error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log $site/run/nginx-access.log;
  client_body_temp_path $site/run/tmp/body;
  proxy_temp_path $site/run/tmp/proxy;
  fastcgi_temp_path $site/run/tmp/fastcgi;
  uwsgi_temp_path $site/run/tmp/uwsgi;
  scgi_temp_path $site/run/tmp/scgi;
  server {
    listen 127.0.0.1:80;
    root $site;
    location ~ ^/(bin|App_Data|run)/ { return 404; }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_index Default.aspx;
      fastcgi_pass 127.0.0.1:$port;
    }
  }
}
EOF

export MONO_IOMAP=all
cd "$site"
setsid fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$port \
  --logfile="$site/run/fastcgi.log" --loglevels=Standard </dev/null >"$site/run/mono.out" 2>&1 &
echo $! > "$site/run/mono.pid"
nginx -c "$site/run/nginx.conf"

for _ in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1/ || true)
  if [ "$code" = 200 ]; then
    echo "EPiServer $version example site on http://127.0.0.1/ (folder $site; stop: examples/site.sh $version stop)"
    exit 0
  fi
  sleep 1
done
echo "the site did not answer; see $site/run/" >&2
exit 1
