#!/usr/bin/env bash
# Builds both parts and runs the tests under Mono inside Xvfb; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update
  apt-get install -y mono-devel xvfb
fi
dotnet build tests/Tests.csproj
dotnet build stubs/SolidWorks/Host/Host.csproj
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
output="$home/xunit.txt"
status=0
HOME="$home" MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none -noshadow 2>&1 | tee "$output" || status=$?
summary=$(grep -E 'Total: [0-9]+' "$output" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
[ -n "$summary" ] && [ "$status" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
