#!/usr/bin/env bash
# Builds, starts everything, runs the tests against the running program, stops what it started.
# The last line is "N passed, N failed"; the exit code is non-zero when a test failed.
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/scripts/stop.sh"
"$root/scripts/start.sh" || { "$root/scripts/stop.sh"; echo "0 passed, 1 failed"; exit 1; }
out=$(mktemp)
dotnet test "$root/tests" -nologo 2>&1 | tee "$out"
code=${PIPESTATUS[0]}
"$root/scripts/stop.sh"
summary=$(grep -E "Failed: +[0-9]+, Passed: +[0-9]+" "$out" | tail -n 1)
passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
rm -f "$out"
[ -n "$summary" ] || { passed=0; failed=1; }
[ "$code" -eq 0 ] || [ "$failed" -gt 0 ] || failed=1
echo "$passed passed, $failed failed"
[ "$code" -eq 0 ] && [ "$failed" -eq 0 ]
