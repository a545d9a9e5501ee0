#!/usr/bin/env bash
# Starts DiagPC here: builds it if needed, starts the stand-in server (stubs/server) on 127.0.0.1 and
# points the program at it through api_url.txt beside the exe, puts the Windows-program stand-ins
# (stubs/bin) on PATH, starts Xvfb when no display is set, and runs `mono DiagPC.exe` with the given
# arguments (--auto, --auto-fix, --resume, --safe, --reset-sensors, --skip-update) with HOME, TMPDIR
# and the working directory in .scratch/run. Stops the server (and Xvfb) when the program exits,
# or after the copy that an update restarts has exited, and returns the first program's exit code.
# Mono's X input method is turned off (MONO_WINFORMS_XIM_STYLE=disabled): in libX11 it crashes
# the program on the Windows key.
# DIAGPC_UPDATE_VERSION=x.y.z makes the server offer an update to that version (the same build).
set -uo pipefail
root=$(cd "$(dirname "$0")" && pwd)
bin="$root/src/bin/Debug/net48"
if [ ! -f "$bin/DiagPC.exe" ] || [ -n "$(find "$root/src" "$root/stubs" -newer "$bin/DiagPC.exe" -type f -not -path '*/bin/*' -not -path '*/obj/*' | head -1)" ]; then
    dotnet build "$root/src" -nologo -v q -clp:ErrorsOnly || exit 1
fi
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1280x1024x24" "$BASH" "$0" "$@"
scratch="$root/.scratch/run"
mkdir -p "$scratch"
update=(); [ -n "${DIAGPC_UPDATE_VERSION:-}" ] && update=(--update-version "$DIAGPC_UPDATE_VERSION" --update-file "$bin/DiagPC.exe")
rm -f "$scratch/server.port"
python3 "$root/stubs/server/diagpc_server.py" --data "$scratch/server" --port-file "$scratch/server.port" "${update[@]}" >/dev/null 2>>"$scratch/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$scratch/server.port" ] && break; sleep 0.1; done
echo "http://127.0.0.1:$(cat "$scratch/server.port")/api/diagpc.php" > "$bin/api_url.txt"
cd "$scratch" || exit 1
export HOME="$scratch" TMPDIR="$scratch" MONO_REGISTRY_PATH="$scratch/registry" MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled PATH="$root/stubs/bin:$PATH"
mono "$bin/DiagPC.exe" "$@"
rc=$?
# An update ends the program and has cmd (stubs/bin) start the new copy once it is gone.
while pgrep -f "diagpc_upd_|^mono $bin/DiagPC.exe" >/dev/null; do sleep 1; done
exit $rc
