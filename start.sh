#!/usr/bin/env bash
# Starts the program with its stand-ins: moto_server (S3) and the API stand-in on loopback, the
# seeded employees' faces enrolled in the device's collections (stubs/FaceSeed), the app's
# ApiUrl preference pointed at that API, then the stand-in phone (stubs/Device), which reads its
# commands from the script files given as arguments, then from standard input.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/start-services.sh start
trap 'bash stubs/start-services.sh stop' EXIT
device="${NORRARIX_DEVICE_DIR:-$HOME/.norrarix-device}"
mkdir -p "$device"
NORRARIX_DEVICE_DIR="$device" bash stubs/start-services.sh faces
python3 - "$device/preferences.json" "http://127.0.0.1:${NORRARIX_API_PORT:-5080}/" <<'PY'
import json, os, sys
path, url = sys.argv[1:]
preferences = json.load(open(path)) if os.path.exists(path) else {}
preferences["ApiUrl"] = url
json.dump(preferences, open(path, "w"))
PY
dotnet run --project stubs/Device -- "$@"
