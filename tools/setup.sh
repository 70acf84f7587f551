# Sourced by test.sh and example.sh: installs what is missing, builds, and starts Clover terminal stand-ins.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export TERMINALS="$ROOT/.terminals"

setup() {
  local missing=()
  for package in mono-devel libmono-sqlite4.0-cil ca-certificates-mono xvfb xauth openssl; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
  dotnet build "$ROOT/Plugin.Clover.sln" -nologo -v q
  # The stand-in terminals' HTTPS certificate, for localhost, trusted by Mono (cert-sync trusts only the one it is given;
  # a subject of its own keeps it from taking the place of an earlier one with the same name).
  if [ ! -f "$ROOT/.cert/localhost.pem" ]; then
    mkdir -p "$ROOT/.cert"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=Plugin.Clover $(date +%s%N)" -addext subjectAltName=DNS:localhost \
      -keyout "$ROOT/.cert/localhost.key" -out "$ROOT/.cert/localhost.pem" 2>/dev/null
  fi
  cert-sync --quiet --user "$ROOT/.cert/localhost.pem"
  rm -rf "$TERMINALS" && mkdir -p "$TERMINALS"
  trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
}

# start_terminal NAME OPTION...: a stand-in terminal on a free local port; its output goes to $TERMINALS/NAME.log.
start_terminal() {
  local name=$1; shift
  dotnet "$ROOT/stubs/CloverDevice/bin/Debug/net10.0/CloverDevice.dll" --urls https://127.0.0.1:0 \
    --Kestrel:Certificates:Default:Path="$ROOT/.cert/localhost.pem" --Kestrel:Certificates:Default:KeyPath="$ROOT/.cert/localhost.key" \
    --token test-token --device test-device "$@" > "$TERMINALS/$name.log" 2>&1 &
  for _ in $(seq 100); do grep -q "Now listening on" "$TERMINALS/$name.log" && return; sleep 0.2; done
  cat "$TERMINALS/$name.log"; return 1
}
