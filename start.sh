#!/usr/bin/env bash
# Starts the program in the hosted mode with its services, on http://127.0.0.1:5080;
# "./start.sh self" starts it in the self-hosted mode instead.
set -euo pipefail
cd "$(dirname "$0")"
. ./scripts/env.sh
. ./scripts/services.sh
start_services
if [ "${1:-}" = self ]; then unset ZENRILIN_SAAS_MODE VDB_OPENAI_KEY; fi
exec dotnet run --project src/Zenrilin --urls "${ZENRILIN_URLS:-http://127.0.0.1:5080}"
