#!/usr/bin/env bash
# One command from a clean checkout: installs what is missing, builds the solution, starts the
# stand-ins (stubs/start.sh for the agent's server, tests/samba.sh for the domain controller),
# runs every test, and stops the stand-ins again.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
packages="mono-devel mono-4.0-service mono-csharp-shell ca-certificates-mono libmono-system-ldap4.0-cil
  libmono-system-ldap-protocols4.0-cil libmono-system-management4.0-cil libmono-system-serviceprocess4.0-cil
  libmono-system-windows-forms4.0-cil libmono-system-drawing4.0-cil libmono-system-web4.0-cil
  libmono-system-configuration-install4.0-cil samba samba-ad-provision samba-vfs-modules samba-dsdb-modules
  samba-common-bin ldb-tools openssl"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
dotnet build PMPAgent.sln -nologo -v q
stop() {
  for pid in "${PMP_STUB_DIR:-/tmp/pmp-stub}/server.pid" "${SAMBA_DIR:-/tmp/pmp-samba}/samba.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
  done
}
trap stop EXIT
bash stubs/start.sh
bash tests/samba.sh
dotnet test tests/AgentTests --no-build -nologo
dotnet test tests/AdAuthTests --no-build -nologo
