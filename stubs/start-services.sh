#!/usr/bin/env bash
# Starts the stand-ins for the app's backend on 127.0.0.1: moto_server for Amazon S3 and
# stubs/ApiServer for the app's API server (which creates the buckets and puts the seed's files in
# S3 when it starts). Their process ids and logs are kept in a run folder so that a later call can
# stop them.
#
#   stubs/start-services.sh [start] [--reset]   build and start both (--reset: data from the seed)
#   stubs/start-services.sh faces               enrol the seed's faces (stubs/FaceSeed)
#   stubs/start-services.sh stop                stop what an earlier start started
#   stubs/start-services.sh status
#
# Settings (environment): NORRARIX_S3_PORT (5000; taken from NORRARIX_S3_URL when only that is
# set), NORRARIX_S3_URL (http://127.0.0.1:$NORRARIX_S3_PORT), NORRARIX_API_PORT (5080),
# NORRARIX_API_DATA (data file, default in the run folder), NORRARIX_DEVICE_DIR (device folder
# whose collections get the faces), NORRARIX_SERVICES_DIR (run folder:
# pids, logs, build output; default under /tmp, one per checkout).
set -euo pipefail

ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
if [[ -z "${NORRARIX_S3_PORT:-}" && "${NORRARIX_S3_URL:-}" =~ :([0-9]+)/?$ ]]; then
    NORRARIX_S3_PORT=${BASH_REMATCH[1]}
fi
export NORRARIX_S3_PORT=${NORRARIX_S3_PORT:-5000}
export NORRARIX_S3_URL=${NORRARIX_S3_URL:-http://127.0.0.1:$NORRARIX_S3_PORT}
export NORRARIX_API_PORT=${NORRARIX_API_PORT:-5080}
RUN_DIR=${NORRARIX_SERVICES_DIR:-/tmp/norrarix-services-$(printf '%s' "$ROOT" | md5sum | cut -c1-8)}
export NORRARIX_API_DATA=${NORRARIX_API_DATA:-$RUN_DIR/api-datos.json}
API_URL="http://127.0.0.1:$NORRARIX_API_PORT/"

# Answers 0 when the URL gives any HTTP answer (2xx when $2 is "ok").
answers() {
    python3 - "$1" "${2:-any}" <<'EOF'
import sys, urllib.request, urllib.error
try:
    urllib.request.urlopen(sys.argv[1], timeout=2)
except urllib.error.HTTPError:
    sys.exit(1 if sys.argv[2] == "ok" else 0)
except Exception:
    sys.exit(1)
EOF
}

alive() {
    [[ -f "$RUN_DIR/$1.pid" ]] && kill -0 "$(cat "$RUN_DIR/$1.pid")" 2>/dev/null
}

# Waits up to $3 seconds for $2 to answer while the process $1 lives.
wait_for() {
    local name=$1 url=$2 seconds=$3 mode=${4:-any}
    for ((i = 0; i < seconds * 2; i++)); do
        if answers "$url" "$mode"; then return 0; fi
        if ! alive "$name"; then
            echo "$name stopped; see $RUN_DIR/$name.log" >&2
            tail -n 30 "$RUN_DIR/$name.log" >&2 || true
            return 1
        fi
        sleep 0.5
    done
    echo "$name does not answer at $url after ${seconds}s; see $RUN_DIR/$name.log" >&2
    return 1
}

stop_one() {
    local name=$1
    if alive "$name"; then
        local pid
        pid=$(cat "$RUN_DIR/$name.pid")
        kill -- "-$pid" 2>/dev/null || kill "$pid" 2>/dev/null || true
        for ((i = 0; i < 20; i++)); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.5
        done
        kill -9 -- "-$pid" 2>/dev/null || kill -9 "$pid" 2>/dev/null || true
        echo "stopped $name ($pid)"
    fi
    rm -f "$RUN_DIR/$name.pid"
}

start() {
    mkdir -p "$RUN_DIR"

    if alive moto; then
        echo "moto_server already running (pid $(cat "$RUN_DIR/moto.pid"))"
    elif answers "$NORRARIX_S3_URL/"; then
        echo "S3 already answers at $NORRARIX_S3_URL; using it"
    else
        setsid moto_server -H 127.0.0.1 -p "$NORRARIX_S3_PORT" >"$RUN_DIR/moto.log" 2>&1 &
        echo $! >"$RUN_DIR/moto.pid"
        wait_for moto "$NORRARIX_S3_URL/" 60
        echo "moto_server on $NORRARIX_S3_URL (pid $(cat "$RUN_DIR/moto.pid"))"
    fi

    if [[ "${RESET:-0}" == 1 ]]; then stop_one api; fi
    if alive api; then
        echo "ApiServer already running (pid $(cat "$RUN_DIR/api.pid")) on $API_URL"
        return 0
    fi
    if answers "${API_URL}api/Healthcheck"; then
        echo "port $NORRARIX_API_PORT is taken by another process; set NORRARIX_API_PORT" >&2
        return 1
    fi
    dotnet build "$ROOT/stubs/ApiServer/ApiServer.csproj" --artifacts-path "$RUN_DIR/art" -nologo -v q >"$RUN_DIR/build.log" 2>&1 \
        || { tail -n 30 "$RUN_DIR/build.log" >&2; return 1; }
    if [[ "${RESET:-0}" == 1 ]]; then export NORRARIX_API_RESET=1; fi
    setsid dotnet "$RUN_DIR/art/bin/ApiServer/debug/ApiServer.dll" >"$RUN_DIR/api.log" 2>&1 &
    echo $! >"$RUN_DIR/api.pid"
    wait_for api "${API_URL}api/Healthcheck" 90 ok
    echo "ApiServer on $API_URL (pid $(cat "$RUN_DIR/api.pid"), data $NORRARIX_API_DATA)"
}

# The back office's face enrolment (stubs/FaceSeed): the faces of the seed's enrolled employees in
# the Rekognition stand-in's collections, in the device folder (NORRARIX_DEVICE_DIR).
seed_faces() {
    dotnet build "$ROOT/stubs/FaceSeed/FaceSeed.csproj" --artifacts-path "$RUN_DIR/art" -nologo -v q >"$RUN_DIR/build.log" 2>&1 \
        || { tail -n 30 "$RUN_DIR/build.log" >&2; return 1; }
    dotnet "$RUN_DIR/art/bin/FaceSeed/debug/FaceSeed.dll" >"$RUN_DIR/faceseed.log" 2>&1 || { tail -n 30 "$RUN_DIR/faceseed.log" >&2; return 1; }
    tail -n 1 "$RUN_DIR/faceseed.log"
}

command=start
RESET=0
for arg in "$@"; do
    case "$arg" in
        start | stop | status | faces) command=$arg ;;
        --reset) RESET=1 ;;
        *) echo "usage: $0 [start [--reset] | stop | status | faces]" >&2; exit 2 ;;
    esac
done

case "$command" in
    start) start ;;
    faces) seed_faces ;;
    stop) stop_one api; stop_one moto ;;
    status)
        for name in moto api; do
            if alive "$name"; then echo "$name running (pid $(cat "$RUN_DIR/$name.pid"))"; else echo "$name stopped"; fi
        done
        ;;
esac
