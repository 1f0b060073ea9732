# Sourced by scripts/test.sh. clamd_start runs a ClamAV daemon (clamd) on 127.0.0.1 for the test run:
# it installs Debian's clamav-daemon if clamd is missing, writes our own config under .run/clamd/, loads
# only the project's one signature (scripts/clamd/backend-test.ndb; no freshclam, no download), waits for
# PONG and exports CLAMD_HOST and CLAMD_PORT (default 3310). clamd_stop stops it.

CLAMD_PID=""

clamd_start() {
  local root dir i reply
  root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
  dir="$root/.run/clamd"
  export CLAMD_HOST=127.0.0.1
  export CLAMD_PORT="${CLAMD_PORT:-3310}"

  if ! command -v clamd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends clamav-daemon
  fi

  rm -rf "$dir"
  mkdir -p "$dir/db"
  cp "$root/scripts/clamd/backend-test.ndb" "$dir/db/"
  cat > "$dir/clamd.conf" <<EOF
Foreground yes
TCPSocket $CLAMD_PORT
TCPAddr $CLAMD_HOST
DatabaseDirectory $dir/db
LogFile $dir/clamd.log
EOF

  clamd --config-file="$dir/clamd.conf" >/dev/null &
  CLAMD_PID=$!

  # Wait up to 30 s for "PONG\0" in reply to "zPING\0".
  for i in $(seq 300); do
    reply=$( { exec 3<>"/dev/tcp/$CLAMD_HOST/$CLAMD_PORT" && printf 'zPING\0' >&3 && read -r -d '' -t 1 r <&3 && echo "$r"; } 2>/dev/null ) || true
    [ "$reply" = PONG ] && return 0
    kill -0 "$CLAMD_PID" 2>/dev/null || break
    sleep 0.1
  done
  echo "clamd did not answer PING on $CLAMD_HOST:$CLAMD_PORT; see $dir/clamd.log" >&2
  clamd_stop
  return 1
}

clamd_stop() {
  if [ -n "${CLAMD_PID:-}" ]; then
    kill "$CLAMD_PID" 2>/dev/null || true
    wait "$CLAMD_PID" 2>/dev/null || true
    CLAMD_PID=""
  fi
}
