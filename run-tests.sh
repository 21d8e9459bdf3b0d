#!/usr/bin/env bash
# Builds and runs all the tests, with the services they need: moto_server and the API stand-in,
# its data reset to the seed.
set -euo pipefail
cd "$(dirname "$0")"
trap 'bash stubs/start-services.sh stop' EXIT
bash stubs/start-services.sh start --reset
dotnet test norraRix.slnx "$@"
