#!/usr/bin/env bash
# Builds all three programs and runs every test suite; ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
passed=0; failed=0; status=0

dotnet build PrintControl.slnx || { echo "0 passed, 1 failed"; exit 1; }

count() { # $1 = log file; adds its totals
  local p f
  p=$(grep -oE 'Passed: +[0-9]+' "$1" | awk '{s+=$2} END {print s+0}')
  f=$(grep -oE 'Failed: +[0-9]+' "$1" | awk '{s+=$2} END {print s+0}')
  passed=$((passed + p)); failed=$((failed + f))
}

for t in tests/PrintControlWeb.Tests tests/PrintControlService.Tests; do
  dotnet test "$t" --no-build 2>&1 | tee /tmp/pc-test.log || status=1
  count /tmp/pc-test.log
done

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$status" -eq 0 ]
