#!/usr/bin/env bash
# Builds and starts the program in the background: PostgreSQL with the schema in db/, the stand-ins in stubs/,
# fastcgi-mono-server4 and nginx on 127.0.0.1:8080. Process ids go to $RUN/pids; scripts/stop.sh stops exactly those.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
RUN=/tmp/vellevanx
PGBIN=/usr/lib/postgresql/15/bin
mkdir -p "$RUN/pids" "$RUN/cache" "$RUN/eventlog" "$RUN/nginx-tmp" "$RUN/s3"
log() { echo "start: $*" >&2; }

start() { # name, command...: runs it in the background and records its process id
  local name=$1; shift
  nohup "$@" >"$RUN/$name.log" 2>&1 &
  echo $! >"$RUN/pids/$name.pid"
}

wait_port() { # port: waits until something listens there
  for _ in $(seq 1 240); do
    (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0
    sleep 0.5
  done
  log "nothing listens on port $1"; return 1
}

dotnet build -nologo -v q -c Release "$root/src/VellevanX.Server.Web.csproj" >&2
dotnet build -nologo -v q -c Release "$root/stubs/SqlServer/SqlServerStandIn.csproj" >&2
[ -d "$root/stubs/node_modules" ] || (cd "$root/stubs" && npm install --no-audit --no-fund >&2)

# PostgreSQL, in its own cluster; the database is made anew from db/*.sql whenever those files change
asuser=()
if [ "$(id -u)" = 0 ]; then
  asuser=(setpriv --reuid=postgres --regid=postgres --init-groups)
  chown postgres "$RUN"
fi
if [ ! -s "$RUN/pg/PG_VERSION" ]; then
  mkdir -p "$RUN/pg"; [ "$(id -u)" != 0 ] || chown postgres "$RUN/pg"
  "${asuser[@]}" "$PGBIN/initdb" -D "$RUN/pg" -U postgres --auth=trust -E UTF8 >"$RUN/initdb.log"
fi
start postgres "${asuser[@]}" "$PGBIN/postgres" -D "$RUN/pg" -p 5433 -k "$RUN" -c listen_addresses=127.0.0.1
wait_port 5433
psql=(psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 5433 -U postgres)
for _ in $(seq 1 40); do "${psql[@]}" -d postgres -c 'select 1' >/dev/null 2>&1 && break; sleep 0.5; done
dbhash=$(cat "$root"/db/*.sql | sha1sum | cut -d' ' -f1)
if [ "$(cat "$RUN/db.hash" 2>/dev/null)" != "$dbhash" ]; then
  "${psql[@]}" -d postgres -c 'DROP DATABASE IF EXISTS vellevanx' -c 'CREATE DATABASE vellevanx'
  for f in "$root"/db/*.sql; do "${psql[@]}" -d vellevanx -f "$f" >/dev/null; done
  echo "$dbhash" >"$RUN/db.hash"
fi

# the stand-ins: SQL Server, S3 (with the buckets the Pilot file names), the SMTP sink, the small servers
start sqlserver dotnet "$root/stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn.dll" 1433 \
  "Host=127.0.0.1;Port=5433;Username=postgres;Database=vellevanx"
buckets=()
for b in $(sed -n 's/.*key="[A-Za-z]*[Bb]ucket" value="\([^"]*\)".*/\1/p' "$root/src/App_Data/Pilot.xml" | sort -u); do
  buckets+=(--configure-bucket "$b")
done
start s3 "$root/stubs/node_modules/.bin/s3rver" --address 127.0.0.1 --port 4568 --directory "$RUN/s3" "${buckets[@]}"
start smtp "$root/stubs/node_modules/.bin/maildev" --ip 127.0.0.1 --smtp 1025 --web 1080
for js in "$root"/stubs/*.js; do
  [ -f "$js" ] && start "$(basename "$js" .js)" node "$js"
done

# Magick.NET's native library carries its own GLib: it must be loaded before the system's, which libgdiplus brings
magick="$root/src/bin/libMagick.Native-Q8-$(uname -m | sed 's/x86_64/x64/; s/aarch64/arm64/').dll.so"
start fastcgi env MONO_EVENTLOG_TYPE="local:$RUN/eventlog" MONO_IOMAP=all LD_LIBRARY_PATH="$root/src/bin" LD_PRELOAD="$magick" \
  fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 /printlog=false
sed -e "s|@RUN@|$RUN|g" -e "s|@SRC@|$root/src|g" "$root/scripts/nginx.conf" >"$RUN/nginx.conf"
start nginx nginx -c "$RUN/nginx.conf" -g 'daemon off;'
for port in 1433 4568 1025 9000 8080; do wait_port $port; done
echo "http://127.0.0.1:8080/"
