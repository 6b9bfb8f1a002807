#!/usr/bin/env bash
# Builds the solution and runs the tests under mono against the OPPWA gateway stand-in (stubs/OppwaStub).
set -e -o pipefail
cd "$(dirname "$0")"
dotnet build src/mSDKApi/mSDKApi.sln -nologo -v q
mono stubs/OppwaStub/bin/Debug/net48/OppwaStub.exe http://127.0.0.1:8089/ &
trap 'kill $!' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null && break; sleep 0.2; done
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
results=$(mktemp)
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    src/mSDKApi/JALNERO.mSDKApi.Tests/bin/Debug/net48/JALNERO.mSDKApi.Tests.dll | tee "$results"
awk '/Total: /{gsub(/,/, ""); for (i = 1; i < NF; i++) n[$i] = $(i + 1);
    print "xunit: " n["Total:"] - n["Failed:"] - n["Errors:"] - n["Skipped:"] " passed, " n["Failed:"] + n["Errors:"] " failed, " n["Skipped:"] " skipped"}' "$results"
