#!/usr/bin/env bash
# Starts the services (scripts/services.sh), then runs every test of the solution.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."
bash scripts/services.sh
dotnet test E_KYC.sln "$@"
