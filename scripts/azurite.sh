# Sourced by scripts/test.sh. azurite_start runs Azurite's blob service (npm, pinned in package.json) on
# 127.0.0.1 over HTTPS with a self-signed certificate made under .run/azurite/, and points the Azure SDK at it:
# AZURE_STORAGE_ACCOUNT_URL, SSL_CERT_FILE, and DefaultAzureCredential limited to AzureCliCredential, answered by
# the sign-in stand-in stubs/az/az (put first on PATH). Port: AZURITE_PORT, default 10000. azurite_stop stops it.

AZURITE_PID=""

azurite_start() {
  local root dir port i
  root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
  dir="$root/.run/azurite"
  port="${AZURITE_PORT:-10000}"

  if [ ! -x "$root/node_modules/.bin/azurite-blob" ]; then
    (cd "$root" && npm ci)
  fi

  mkdir -p "$dir/data"
  if [ ! -f "$dir/cert.pem" ] || [ ! -f "$dir/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
      -keyout "$dir/key.pem" -out "$dir/cert.pem" \
      -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
      -addext "basicConstraints=critical,CA:TRUE" -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  fi

  # --disableTelemetry keeps Azurite from sending telemetry off the machine.
  "$root/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$port" --oauth basic \
    --cert "$dir/cert.pem" --key "$dir/key.pem" --location "$dir/data" --disableTelemetry >"$dir/azurite.log" 2>&1 &
  AZURITE_PID=$!

  # Wait up to 30 s for any HTTP status.
  for i in $(seq 300); do
    if curl -s -o /dev/null --cacert "$dir/cert.pem" "https://127.0.0.1:$port/devstoreaccount1?restype=service&comp=properties"; then
      export AZURE_STORAGE_ACCOUNT_URL="https://127.0.0.1:$port/devstoreaccount1"
      export SSL_CERT_FILE="$dir/cert.pem"
      export AZURE_TOKEN_CREDENTIALS=AzureCliCredential
      export PATH="$root/stubs/az:$PATH"
      return 0
    fi
    kill -0 "$AZURITE_PID" 2>/dev/null || break
    sleep 0.1
  done
  echo "Azurite did not answer on 127.0.0.1:$port; see $dir/azurite.log" >&2
  azurite_stop
  return 1
}

azurite_stop() {
  if [ -n "${AZURITE_PID:-}" ]; then
    kill "$AZURITE_PID" 2>/dev/null || true
    wait "$AZURITE_PID" 2>/dev/null || true
    AZURITE_PID=""
  fi
}
