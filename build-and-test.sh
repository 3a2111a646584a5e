#!/bin/bash
# Builds the three parts and the stand-ins in stubs/, then runs the tests under Mono and Xvfb.
# The last line is the runner's own count: "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VelraZo.sln -c Release -nologo -clp:ErrorsOnly
setup=$PWD/Setup/bin/Release/net48
tests=$PWD/tests/VelraZo.Tests/bin/Release/net48
for folder in "$setup" "$tests"; do
    gcc -shared -fPIC -O2 -o "$folder/libwinapi.so" stubs/winapi/winapi.c
    cp stubs/winapi/Setup.exe.config "$folder/Setup.exe.config"
done
# Mono finds a program on PATH only when it is marked executable.
chmod +x stubs/msiexec/bin/Release/net48/msiexec.exe
# The runner goes beside the tests, so that the app's Application.StartupPath is their folder.
cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/*.* "$tests/"
runner=$tests/xunit.console.exe
# The tests run in a network namespace of their own (loopback and one veth pair, velrazo0 on
# 10.77.0.1/24 and velrazo1 on 10.77.1.1/24, with 10.77.1.2 to .4 for the device stand-in, and
# /sys mounted again to show them), with a home
# folder of their own (the runner works in the test assembly's folder). Setup starts msiexec.exe
# from PATH; MONO_IOMAP lets its paths with backslashes (x86\avcodec-58.dll) name files.
export MONO_IOMAP=all HOME=$(mktemp -d) XDG_DATA_HOME= XDG_CONFIG_HOME= PATH=$PWD/stubs/msiexec/bin/Release/net48:$PATH
status=0
unshare -n -m bash -c '
    mount -t sysfs sysfs /sys
    ip link set lo up
    ip link add velrazo0 type veth peer name velrazo1
    ip addr add 10.77.0.1/24 dev velrazo0
    ip addr add 10.77.1.1/24 dev velrazo1
    ip addr add 10.77.1.2/24 dev velrazo1 && ip addr add 10.77.1.3/24 dev velrazo1 && ip addr add 10.77.1.4/24 dev velrazo1
    ip link set velrazo0 up && ip link set velrazo1 up
    xvfb-run -a -s "-screen 0 1024x768x24" mono "$0" "$1" -noappdomain -xml "$2"
' "$runner" "$tests/VelraZo.Tests.dll" "$tests/results.xml" || status=$?
python3 - "$tests/results.xml" <<'PY'
import sys, xml.etree.ElementTree as tree
runs = tree.parse(sys.argv[1]).getroot().findall("assembly")
print(f"{sum(int(a.get('passed')) for a in runs)} passed, {sum(int(a.get('failed')) + int(a.get('errors', 0)) for a in runs)} failed")
PY
exit $status
