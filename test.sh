#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under mono (inside Xvfb when no display is
# set) with HOME, TMPDIR and the working directory in a scratch folder and the stand-ins on PATH.
# Prints "N passed, F failed" last and exits non-zero when any test fails.
set -uo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/tests/DiagPC.Tests" -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
scratch="$root/.scratch/tests"
rm -rf "$scratch" && mkdir -p "$scratch" && cd "$scratch" || exit 1
export HOME="$scratch" TMPDIR="$scratch" MONO_REGISTRY_PATH="$scratch/registry" MONO_IOMAP=all PATH="$root/stubs/bin:$PATH"
# The stand-in server on a random port; api_url.txt beside the tested DiagPC.exe points at it. It
# offers an update to 9.9.9 once a test puts a file at $DIAGPC_UPDATE_FILE.
tests_bin="$root/tests/DiagPC.Tests/bin/Debug/net48"
export DIAGPC_SERVER_DATA="$scratch/server" DIAGPC_UPDATE_FILE="$scratch/update/DiagPC.exe"
python3 "$root/stubs/server/diagpc_server.py" --data "$DIAGPC_SERVER_DATA" --port-file "$scratch/server.port" \
    --update-version 9.9.9 --update-file "$DIAGPC_UPDATE_FILE" >/dev/null 2>"$scratch/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$scratch/server.port" ] && break; sleep 0.1; done
echo "http://127.0.0.1:$(cat "$scratch/server.port")/api/diagpc.php" > "$tests_bin/api_url.txt"
xvfb=(); [ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1280x1024x24")
"${xvfb[@]}" mono "$runner" "$tests_bin/DiagPC.Tests.dll" -noshadow -parallel none "$@" | tee "$scratch/xunit.out"
rc=${PIPESTATUS[0]}
line=$(grep -E "Total: [0-9]+" "$scratch/xunit.out" | tail -1)
n() { echo "$line" | grep -oE "$1: [0-9]+" | grep -oE "[0-9]+" || echo 0; }
total=$(n Total); failed=$(n Failed); errors=$(n Errors); skipped=$(n Skipped)
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ -n "$line" ] && [ "$((failed + errors))" -eq 0 ]
