#!/usr/bin/env bash
# Starts the services (scripts/services.sh), then the API on http://127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."
bash scripts/services.sh
exec dotnet run --project src/E_KYC.API.csproj --urls http://127.0.0.1:5080 "$@"
