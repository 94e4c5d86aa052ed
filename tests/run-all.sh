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
  dotnet test "$t" --no-build 2>&1 | tee /tmp/pc-test.log
  [ "${PIPESTATUS[0]}" -eq 0 ] || status=1
  count /tmp/pc-test.log
done

# The net48 admin's tests run under Mono with xunit's console runner, on a virtual display.
xvfb-run -a -s "-screen 0 1024x768x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/PrintControlAdmin.Tests/bin/Debug/net48/PrintControlAdmin.Tests.dll 2>&1 | tee /tmp/pc-admin.log
[ "${PIPESTATUS[0]}" -eq 0 ] || status=1
read -r t e f s <<<"$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/pc-admin.log | grep -oE '[0-9]+' | xargs)"
passed=$((passed + ${t:-0} - ${e:-0} - ${f:-0} - ${s:-0})); failed=$((failed + ${f:-0} + ${e:-0}))
[ -n "${t:-}" ] || status=1

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$status" -eq 0 ]
