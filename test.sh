#!/bin/sh
# Builds every part and runs all tests under Mono, with a fresh home (Mono's registry and the
# user's application data) and a virtual display for the sign-in dialog.
set -e
cd "$(dirname "$0")"
dotnet build tests/Security.Tests.csproj -nologo -v q
dotnet build stubs/StandInServer/StandInServer.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
gcc -shared -fPIC -O2 -o out/libwinstubs.so stubs/native/winstubs.c
cp stubs/native/*.dll.config out/
export HOME="$(mktemp -d)"
set +e
xvfb-run -a mono out/nunit/nunit3-console.exe out/Security.Tests.dll --inprocess --noresult --workers=1 > out/test.log 2>&1
rc=$?
cat out/test.log
sed -n 's/.*Test Count: [0-9]*, Passed: \([0-9]*\), Failed: \([0-9]*\).*/\1 passed, \2 failed/p' out/test.log | tail -n 1
exit $rc
