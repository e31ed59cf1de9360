#!/usr/bin/env bash
# Builds the program and runs its tests, with the services they need started on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"
. ./scripts/env.sh
. ./scripts/services.sh
start_services
dotnet test tests/Zenrilin.Tests "$@"
