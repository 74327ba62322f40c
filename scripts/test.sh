#!/usr/bin/env bash
# Starts the services (scripts/services.sh), then runs every test of the solution.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."
bash scripts/services.sh
solution=E_KYC.sln
[ -f "$solution" ] || [ ! -f E_KYC.slnx ] || solution=E_KYC.slnx
dotnet test "$solution" "$@"
