#!/bin/bash
# Builds GarteMex, the License Manager, the GPU helper, the stand-ins and the tests, then runs the
# tests under Mono inside Xvfb and the stand-in Windows host, with a fresh host root and HOME.
# Prints "N passed, N failed" on its own line; exits non-zero when a test fails.
set -eo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
[ -x stubs/.out/pwsh/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path stubs/.out/pwsh >/dev/null
dotnet build build/Tests/Tests.csproj -c Release -nologo -v q
# The stand-ins build once, with the real HOME and its NuGet packages.
stubs/host true
# The runner sits beside the tests, so the program's base folder holds Redist/ as it does beside GarteMex.exe.
bin=$top/build/Tests/bin/Release/net48
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.* "$bin/"
run=$(mktemp -d)
export GARTEMEX_HOST=$run/host HOME=$run/home
mkdir -p "$HOME"
setsid timeout 2700 xvfb-run -a -s "-screen 0 1366x900x24" "$top/stubs/host" mono "$bin/xunit.console.exe" "$bin/GarteMex.Tests.dll" \
    -noappdomain -parallel none -nocolor -xml "$run/results.xml" "$@" > "$run/xunit.txt" 2>&1 &
# Mono can hang while shutting down after the results are written; a minute later the run is ended.
pid=$!
while kill -0 $pid 2>/dev/null && [ ! -s "$run/results.xml" ]; do sleep 2; done
for i in $(seq 60); do kill -0 $pid 2>/dev/null || break; sleep 1; done
kill -- -$pid 2>/dev/null || true
cat "$run/xunit.txt"
[ -f "$run/results.xml" ] || { echo "0 passed, 1 failed"; exit 1; }
# The totals come from the results file: Mono may still crash while shutting down after the last test.
awk 'match($0,/<assembly [^>]*>/){s=substr($0,RSTART,RLENGTH); match(s,/ passed="[0-9]+"/); p+=substr(s,RSTART+9,RLENGTH-10); match(s,/ failed="[0-9]+"/); f+=substr(s,RSTART+9,RLENGTH-10); match(s,/ errors="[0-9]+"/); f+=substr(s,RSTART+9,RLENGTH-10)} END{printf "%d passed, %d failed\n",p,f; exit f>0||p==0}' "$run/results.xml"
