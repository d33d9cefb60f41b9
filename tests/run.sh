#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build GaltaVan.slnx -nologo -v q -clp:NoSummary

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
status=0
mono "$runner" tests/bin/Debug/net48/GaltaVan.Tests.dll -noshadow -parallel none | tee "$log" || status=$?

total=$(grep -o 'Total: [0-9]*' "$log" | tail -1 | grep -o '[0-9]*' || echo 0)
failed=$(grep -o 'Failed: [0-9]*' "$log" | tail -1 | grep -o '[0-9]*' || echo 0)
errors=$(grep -o 'Errors: [0-9]*' "$log" | tail -1 | grep -o '[0-9]*' || echo 0)
skipped=$(grep -o 'Skipped: [0-9]*' "$log" | tail -1 | grep -o '[0-9]*' || echo 0)
rm -f "$log"
echo "xunit: $((total - failed - skipped)) passed, $((failed + errors)) failed"
if [ "$total" -eq 0 ]; then status=1; fi
exit $status
