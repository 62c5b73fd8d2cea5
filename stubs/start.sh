#!/usr/bin/env bash
# Starts the stand-in for the agent's server (stubs/server.py) on 127.0.0.1.
# Makes a local CA and a certificate for localhost (once), trusts the CA system-wide and in
# Mono's store (update-ca-certificates runs Mono's cert-sync hook), then serves in the
# background. Settings: PMP_STUB_DIR (CA, certificate, pid and log; default /tmp/pmp-stub),
# PMP_STUB_PORT (default 8443), PMP_STUB_INSTALL_KEYS (keys accepted at start).
# Stop it with: kill "$(cat "$PMP_STUB_DIR/server.pid")"
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${PMP_STUB_DIR:-/tmp/pmp-stub}
port=${PMP_STUB_PORT:-8443}
mkdir -p "$dir"
if [ ! -f "$dir/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=PMP stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
fi
if [ ! -f "$dir/localhost.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/localhost.key" -out "$dir/localhost.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$dir/san.ext"
  openssl x509 -req -in "$dir/localhost.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 30 -extfile "$dir/san.ext" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/pmp-stub-ca.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/pmp-stub-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
if [ -f "$dir/server.pid" ] && kill -0 "$(cat "$dir/server.pid")" 2>/dev/null; then
  kill "$(cat "$dir/server.pid")"; sleep 0.5
fi
PMP_STUB_PORT=$port PMP_STUB_CERT="$dir/localhost.crt" PMP_STUB_KEY="$dir/localhost.key" \
  nohup python3 "$here/server.py" > "$dir/server.log" 2>&1 &
echo $! > "$dir/server.pid"
for _ in $(seq 50); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && { echo "stand-in server: https://localhost:$port"; exit 0; }
  sleep 0.1
done
echo "stand-in server did not start; see $dir/server.log" >&2
exit 1
