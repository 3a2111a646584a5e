#!/bin/bash
# Builds the three parts and the stand-ins in stubs/, then runs the tests under Mono and Xvfb.
# The last line is the runner's own count: "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VelraZo.sln -c Release -nologo -clp:ErrorsOnly
setup=002_part/bin/Release/net48
tests=tests/VelraZo.Tests/bin/Release/net48
for folder in "$setup" "$tests"; do
    gcc -shared -fPIC -O2 -o "$folder/libwinapi.so" stubs/winapi/winapi.c
    cp stubs/winapi/Setup.exe.config "$folder/Setup.exe.config"
done
export MONO_IOMAP=all
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)
status=0
xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" "$tests/VelraZo.Tests.dll" -noappdomain -xml "$tests/results.xml" || status=$?
python3 - "$tests/results.xml" <<'PY'
import sys, xml.etree.ElementTree as tree
runs = tree.parse(sys.argv[1]).getroot().findall("assembly")
print(f"{sum(int(a.get('passed')) for a in runs)} passed, {sum(int(a.get('failed')) + int(a.get('errors', 0)) for a in runs)} failed")
PY
exit $status
