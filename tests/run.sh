#!/usr/bin/env bash
# Compila el programa y corre las pruebas contra un gateway ocserv local. Todo túnel se levanta en
# un namespace de red propio: el script de openconnect cambia la ruta por defecto y un openconnect
# terminado a la fuerza no la restaura. El /etc/hosts y las rutas del equipo no se tocan.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! [ -x /usr/sbin/openconnect ] || ! [ -x /usr/sbin/ocserv ] || ! [ -x /usr/bin/certtool ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openconnect ocserv gnutls-bin >/dev/null
fi

# Antes de entrar al namespace: la restauración de paquetes necesita la red.
dotnet build src/VpnClient.csproj
dotnet build tests/VpnClient.Tests/VpnClient.Tests.csproj

ns=vpnclient-tests
work=$(mktemp -d)
ca_file=/usr/local/share/ca-certificates/vpnclient-tests-ca.crt
cleanup() {
  set +e
  [ -n "${ocserv_pid:-}" ] && kill "$ocserv_pid" 2>/dev/null && wait "$ocserv_pid" 2>/dev/null
  ip netns del "$ns" 2>/dev/null
  rm -rf "/etc/netns/$ns" "$work" "$ca_file"
  update-ca-certificates --fresh >/dev/null 2>&1
}
trap cleanup EXIT

ip netns del "$ns" 2>/dev/null || true
ip netns add "$ns"
ip netns exec "$ns" ip link set lo up
mkdir -p "/etc/netns/$ns"
echo "127.0.0.1 access-gateway.example" > "/etc/netns/$ns/hosts"

# CA desechable y certificado del gateway, con la CA como de confianza.
cd "$work"
certtool --generate-privkey --outfile ca-key.pem 2>/dev/null
printf 'cn = "VpnClient tests CA"\nca\ncert_signing_key\nexpiration_days = 2\n' > ca.tmpl
certtool --generate-self-signed --load-privkey ca-key.pem --template ca.tmpl --outfile ca.pem 2>/dev/null
certtool --generate-privkey --outfile server-key.pem 2>/dev/null
printf 'cn = "access-gateway.example"\ndns_name = "access-gateway.example"\ntls_www_server\nencryption_key\nsigning_key\nexpiration_days = 2\n' > server.tmpl
certtool --generate-certificate --load-privkey server-key.pem --load-ca-certificate ca.pem \
  --load-ca-privkey ca-key.pem --template server.tmpl --outfile server-cert.pem 2>/dev/null
cp ca.pem "$ca_file"
update-ca-certificates >/dev/null 2>&1

export VPN_TEST_USER=alumno VPN_TEST_PASSWORD=secreto-de-prueba VPN_TEST_OCCTL_SOCKET="$work/occtl.sock"
printf '%s\n%s\n' "$VPN_TEST_PASSWORD" "$VPN_TEST_PASSWORD" | ocpasswd -c passwd -g "MELSARIX,CGN" "$VPN_TEST_USER"

cat > ocserv.conf <<CONF
auth = "plain[passwd=$work/passwd]"
listen-host = 127.0.0.1
tcp-port = 443
socket-file = $work/ocserv.sock
server-cert = $work/server-cert.pem
server-key = $work/server-key.pem
isolate-workers = false
max-clients = 16
max-same-clients = 0
keepalive = 30
dpd = 60
try-mtu-discovery = false
auth-timeout = 240
cookie-timeout = 300
use-occtl = true
occtl-socket-file = $work/occtl.sock
pid-file = $work/ocserv.pid
device = vpns
ipv4-network = 192.168.77.0
ipv4-netmask = 255.255.255.0
cisco-client-compat = true
select-group = MELSARIX
select-group = CGN
auto-select-group = false
# Aviso previo al inicio de sesión que empieza como una pregunta de openconnect.
pre-login-banner = "Clave: la misma de su correo institucional"
CONF
ip netns exec "$ns" ocserv -c ocserv.conf -f > ocserv.log 2>&1 &
ocserv_pid=$!
gateway_listens() { ip netns exec "$ns" bash -c 'exec 3<>/dev/tcp/127.0.0.1/443' 2>/dev/null; }
for _ in $(seq 50); do
  gateway_listens && break
  sleep 0.2
done
gateway_listens || { cat ocserv.log; exit 1; }
cd - >/dev/null

# BinaryExtractorService busca openconnect.exe en PATH; LocalApplicationData es XDG_DATA_HOME.
mkdir "$work/bin" "$work/data"
ln -s /usr/sbin/openconnect "$work/bin/openconnect.exe"
ip netns exec "$ns" env PATH="$work/bin:$PATH" XDG_DATA_HOME="$work/data" \
  dotnet test tests/VpnClient.Tests/VpnClient.Tests.csproj --no-build --logger "console;verbosity=normal" \
  --blame-hang-timeout 2min --blame-hang-dump-type none
