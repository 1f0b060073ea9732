#!/usr/bin/env bash
# Runs the example caller on one file, with clamd and Azurite started on this machine for the run
# and stopped afterwards.
set -euo pipefail
file=${1:-}
if [ -z "$file" ] || [ ! -f "$file" ]; then
    echo "Usage: bash scripts/example.sh <file>" >&2
    exit 2
fi
file=$(realpath "$file")
cd "$(dirname "$0")/.."
dotnet build examples/UploadExample -v q -nologo -clp:"ErrorsOnly;NoSummary"
source scripts/clamd.sh
source scripts/azurite.sh
trap 'azurite_stop; clamd_stop' EXIT
clamd_start
azurite_start
dotnet run --no-build --project examples/UploadExample -- "$file"
