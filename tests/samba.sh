#!/usr/bin/env bash
# Stand-in for the domain controller the AD jobs talk to: Samba from Debian, provisioned as an
# AD DC on 127.0.0.1 (realm EXAMPLE.TEST), with LDAPS on 636 from a localhost certificate signed
# by the stand-in server's CA (stubs/start.sh makes it). Adds the users and groups the tests and
# examples use. Settings: SAMBA_DIR (default /tmp/pmp-samba), PMP_STUB_DIR (the CA's folder).
# Stop it with: kill "$(cat "$SAMBA_DIR/samba.pid")"
set -euo pipefail
dir=${SAMBA_DIR:-/tmp/pmp-samba}
ca=${PMP_STUB_DIR:-/tmp/pmp-stub}
admin_pass='Adm1n-Pass!'
if [ -f "$dir/samba.pid" ] && kill -0 "$(cat "$dir/samba.pid")" 2>/dev/null; then
  kill "$(cat "$dir/samba.pid")"; sleep 1
fi
rm -rf "$dir"; mkdir -p "$dir"
samba-tool domain provision --targetdir="$dir" --server-role=dc --dns-backend=NONE \
  --realm=EXAMPLE.TEST --domain=EXAMPLE --adminpass="$admin_pass" --use-rfc2307 >"$dir/provision.log" 2>&1
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/ldaps.key" -out "$dir/ldaps.csr" 2>/dev/null
# libldap checks the certificate against the name it finds for the address, which may be this
# machine's own name rather than localhost.
printf 'subjectAltName=DNS:localhost,DNS:%s,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$(hostname)" > "$dir/san.ext"
openssl x509 -req -in "$dir/ldaps.csr" -CA "$ca/ca.crt" -CAkey "$ca/ca.key" -CAcreateserial -days 30 \
  -extfile "$dir/san.ext" -out "$dir/ldaps.crt" 2>/dev/null
chmod 600 "$dir/ldaps.key"
conf="$dir/etc/smb.conf"
sed -i '/server services/d' "$conf"
sed -i "/\[global\]/a\\
\tserver services = -winbindd -dnsupdate -dns\\
\tldap server require strong auth = no\\
\tinterfaces = 127.0.0.1\\
\tbind interfaces only = yes\\
\ttls enabled = yes\\
\ttls keyfile = $dir/ldaps.key\\
\ttls certfile = $dir/ldaps.crt\\
\ttls cafile = $ca/ca.crt" "$conf"
nohup samba -i -s "$conf" >"$dir/samba.log" 2>&1 &
echo $! > "$dir/samba.pid"
for _ in $(seq 100); do
  (echo > /dev/tcp/127.0.0.1/636) 2>/dev/null && (echo > /dev/tcp/127.0.0.1/389) 2>/dev/null && break
  sleep 0.2
done
tool() { samba-tool "$@" -s "$conf" >/dev/null; }
tool user create alice 'Alice-Pass1!'
tool user create bob 'Bob-Pass1!'
tool user create carol 'Carol-Pass1!'
tool domain passwordsettings set --min-pwd-age=0
tool group add Operators
tool group add Auditors
echo "samba AD DC: ldap://127.0.0.1 (EXAMPLE.TEST, Administrator / $admin_pass)"
