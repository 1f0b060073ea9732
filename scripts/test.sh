#!/usr/bin/env bash
# The test command: builds the solution and runs its tests, with clamd and Azurite started on this
# machine for the run and stopped afterwards. Extra arguments go to `dotnet test`.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/clamd.sh
source scripts/azurite.sh
trap 'azurite_stop; clamd_stop' EXIT
clamd_start
azurite_start
dotnet test Backend.slnx "$@"
