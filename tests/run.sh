#!/usr/bin/env bash
# Builds everything and runs all tests: net10.0 test projects with dotnet test, net48 ones under Mono.
set -uo pipefail
shopt -s nullglob
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Selvano.sln -c Release -nologo -clp:ErrorsOnly || exit 1
passed=0; failed=0; status=0
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
for proj in $(dotnet sln Selvano.sln list | grep '^tests/' | tr '\\' /); do
	name=$(basename "$proj" .csproj)
	if grep -q '<TargetFramework>net48</TargetFramework>' "$proj"; then
		out=$(mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$(dirname "$proj")/bin/Release/net48/$name.dll" -noappdomain 2>&1) || status=1
		echo "$out"
		line=$(echo "$out" | grep -E '^\s*=== TEST EXECUTION SUMMARY|Total: ' | tail -1)
		t=$(echo "$line" | sed -nE 's/.*Total: ([0-9]+).*/\1/p'); f=$(echo "$line" | sed -nE 's/.*Failed: ([0-9]+).*/\1/p')
	else
		out=$(dotnet test "$proj" -c Release --no-build -nologo 2>&1) || status=1
		echo "$out"
		line=$(echo "$out" | grep -E 'Passed!|Failed!' | tail -1)
		t=$(echo "$line" | sed -nE 's/.*Total: *([0-9]+).*/\1/p'); f=$(echo "$line" | sed -nE 's/.*Failed: *([0-9]+),.*/\1/p')
	fi
	t=${t:-0}; f=${f:-0}
	[ "$t" -gt 0 ] || { echo "$name: no test ran"; status=1; }
	passed=$((passed + t - f)); failed=$((failed + f))
done
echo "tests: $passed passed, $failed failed"
exit $status
