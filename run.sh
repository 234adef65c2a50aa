#!/usr/bin/env bash
# The project's commands (see README.md):
#   ./run.sh test      installs what is missing, builds everything, runs every test
#   ./run.sh updater   starts the RALSAVEL Updater in a console, with the stand-ins it needs
#   ./run.sh host      starts the host program stand-in with the RALSAVEL Center loaded
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
export MONO_IOMAP=all
SQL_PORT=14330
SERVERS_PORT=14331
XUNIT=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

install() {
    local missing=""
    for p in mono-complete xvfb xauth chromium; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
    if [ -n "$missing" ]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
    fi
}

build() {
    dotnet build Security.slnx -nologo -v q -clp:ErrorsOnly
}

# Starts one stand-in in the background unless something already listens on its port.
start() {
    local port=$1; shift
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then return; fi
    mono "$@" > "$ROOT/build/$(basename "$1" .exe).log" 2>&1 &
    for _ in $(seq 50); do
        grep -q "listening" "$ROOT/build/$(basename "$1" .exe).log" 2>/dev/null && return
        sleep 0.2
    done
    echo "$1 did not start: see build/$(basename "$1" .exe).log" >&2; exit 1
}

standins() {
    start $SQL_PORT build/SqlServer/SqlServer.exe --port $SQL_PORT --db "$ROOT/build/easyjob.db"
    start $SERVERS_PORT build/Servers/Servers.exe --port $SERVERS_PORT --customizing "$ROOT/build/easyjob/Customizing"
    export RALSAVEL_UPDATER_URL=http://127.0.0.1:$SERVERS_PORT
    export RALSAVEL_LICENSE_URL=http://127.0.0.1:$SERVERS_PORT
}

tests() {
    install
    build
    local passed=0 failed=0 line
    for dll in tests/*/bin/*/*.Tests.dll; do
        xvfb-run -a mono "$XUNIT" "$dll" -nologo -parallel none -noappdomain | tee build/xunit.log || true
        line=$(grep -Eo "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" build/xunit.log | tail -1)
        [ -n "$line" ] || { echo "no result from $dll"; failed=$((failed + 1)); continue; }
        set -- $(echo "$line" | grep -Eo "[0-9]+")
        passed=$((passed + $1 - $2 - $3 - $4)); failed=$((failed + $2 + $3))
    done
    echo "$passed passed, $failed failed"
    [ "$failed" -eq 0 ]
}

case "${1:-}" in
    test) tests ;;
    updater) install; build; standins; cd build/Updater && exec mono RALSAVEL.Updater.exe ;;
    host)
        install; build; standins
        cd build/easyjob
        if [ -n "${DISPLAY:-}" ]; then exec mono easyjob.exe; else exec xvfb-run -a mono easyjob.exe; fi ;;
    *) echo "usage: $0 test | updater | host" >&2; exit 2 ;;
esac
