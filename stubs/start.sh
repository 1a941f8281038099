#!/usr/bin/env bash
# Starts the program with the stand-ins in stubs/ (run as root, with a display in DISPLAY):
# builds the spooler stand-in libwinspool.drv.so, starts cupsd with one printer queue, maps the
# stand-in server's name to 127.0.0.1, makes a local CA and server certificate that Mono trusts,
# starts stubs/servidor.py in the background (once), then runs the built program with the stub
# library on LD_LIBRARY_PATH, passing its arguments on.
set -euo pipefail
aqui=$(cd "$(dirname "$0")" && pwd)
exe="$aqui/../src/bin/Release/net48/RalteNix.exe"
export PRINOREN_STUB_HOST=${PRINOREN_STUB_HOST:-prinoren.test}
estado=${PRINOREN_STUB_DIR:-/tmp/prinoren-stub}
mkdir -p "$estado"
cd "$estado"

gcc -shared -fPIC -O2 -o libwinspool.drv.so "$aqui/winspool.c"

pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 40); do lpstat -r >/dev/null 2>&1 && break; sleep 0.25; done
lpstat -p Termica >/dev/null 2>&1 || lpadmin -p Termica -E -v file:///dev/null

grep -q "[[:space:]]$PRINOREN_STUB_HOST\$" /etc/hosts || echo "127.0.0.1 $PRINOREN_STUB_HOST" >> /etc/hosts

if [ ! -f servidor.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=PRINOREN stand-in CA" -keyout ca.key -out ca.pem \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$PRINOREN_STUB_HOST" -keyout servidor.key -out servidor.csr 2>/dev/null
  printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$PRINOREN_STUB_HOST" > servidor.cnf
  openssl x509 -req -in servidor.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 -extfile servidor.cnf -out servidor.pem 2>/dev/null
fi
cert-sync --quiet --user ca.pem

if ! pgrep -f "$aqui/servidor.py" >/dev/null; then
  nohup python3 "$aqui/servidor.py" servidor.pem servidor.key >servidor.log 2>&1 &
  for _ in $(seq 40); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.25; done
fi

[ -f "$exe" ] || dotnet build "$aqui/../src" -c Release
export LD_LIBRARY_PATH="$estado${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono "$exe" "$@"
