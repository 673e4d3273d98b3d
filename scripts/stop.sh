#!/usr/bin/env bash
# Stops what scripts/start.sh started, by the process ids it recorded.
RUN=/tmp/vellevanx
for pidfile in "$RUN"/pids/*.pid; do
  [ -f "$pidfile" ] || continue
  pid=$(cat "$pidfile")
  kill "$pid" 2>/dev/null
  for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill -9 "$pid" 2>/dev/null
  rm -f "$pidfile"
done
exit 0
