#!/usr/bin/env bash
# Builds the program and runs its tests, with the services they need started on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"
. ./scripts/env.sh
. ./scripts/services.sh
start_services
dotnet test tests/Zenrilin.Tests --filter "Category!=SelfHosted" "$@"
# The self-hosted mode is chosen by ZENRILIN_SAAS_MODE being unset, so its tests run in a process of their own,
# without a model key of their own, so the AI goes through the hosting service.
env -u ZENRILIN_SAAS_MODE -u VDB_OPENAI_KEY dotnet test tests/Zenrilin.Tests --no-build --filter "Category=SelfHosted" "$@"
