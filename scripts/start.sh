#!/usr/bin/env bash
# Builds and starts the program in the background: PostgreSQL, the stand-ins in stubs/, fastcgi-mono-server4
# and nginx on 127.0.0.1:8080. Process ids go to $RUN/pids; scripts/stop.sh stops exactly those.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
RUN=/tmp/vellevanx
mkdir -p "$RUN/pids" "$RUN/cache" "$RUN/eventlog" "$RUN/nginx-tmp"
log() { echo "start: $*" >&2; }

dotnet build -nologo -v q -c Release "$root/src/VellevanX.Server.Web.csproj" >&2

start() { # name, command...: runs it in the background and records its process id
  local name=$1; shift
  nohup "$@" >"$RUN/$name.log" 2>&1 &
  echo $! >"$RUN/pids/$name.pid"
}

wait_port() { # port: waits until something listens there
  for _ in $(seq 1 120); do
    (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0
    sleep 0.5
  done
  log "nothing listens on port $1"; return 1
}

start fastcgi env MONO_EVENTLOG_TYPE="local:$RUN/eventlog" MONO_IOMAP=all \
  fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 /printlog=false
sed -e "s|@RUN@|$RUN|g" -e "s|@SRC@|$root/src|g" "$root/scripts/nginx.conf" >"$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -g 'daemon off;' >"$RUN/nginx.log" 2>&1 &
echo $! >"$RUN/pids/nginx.pid"
wait_port 9000
wait_port 8080
echo "http://127.0.0.1:8080/"
