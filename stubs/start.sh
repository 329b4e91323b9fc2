#!/usr/bin/env bash
# Starts the stand-in services (Program.cs) on 127.0.0.1:443, as root:
# makes a local CA and a server certificate for the host names the app calls, trusts the CA
# (update-ca-certificates also feeds Mono's store), maps those names to 127.0.0.1 in /etc/hosts,
# builds and starts the program in the background. Usage: stubs/start.sh [DATA_FOLDER]
# The data folder (default /tmp/dmv-stubs) holds weather.json; the program's id goes to DATA_FOLDER/stubs.pid.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=$(mkdir -p "${1:-/tmp/dmv-stubs}" && cd "${1:-/tmp/dmv-stubs}" && pwd)
hosts="api.weather.gov services.swpc.noaa.gov identitytoolkit.googleapis.com securetoken.googleapis.com api.lemonsqueezy.com localhost"
cert="$data/cert"; mkdir -p "$cert"
if [ ! -f "$cert/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Daily Meds stand-in CA $(date +%s)" -keyout "$cert/ca.key" -out "$cert/ca.pem" 2>/dev/null
  san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.weather.gov" -keyout "$cert/server.key" -out "$cert/server.csr" 2>/dev/null
  openssl x509 -req -in "$cert/server.csr" -CA "$cert/ca.pem" -CAkey "$cert/ca.key" -CAcreateserial -days 30 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san") -out "$cert/server.pem" 2>/dev/null
fi
# --fresh rebuilds the bundle even when an earlier CA had this file name; cert-sync copies it into Mono's store.
cp "$cert/ca.pem" /usr/local/share/ca-certificates/dmv-stand-in-ca.crt
update-ca-certificates --fresh >/dev/null 2>&1
cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
for h in $hosts; do
  [ "$h" = localhost ] || grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
dotnet build "$here/Stubs.csproj" -c Release -o "$data/bin" -v q -nologo
ASPNETCORE_Kestrel__Certificates__Default__Path="$cert/server.pem" ASPNETCORE_Kestrel__Certificates__Default__KeyPath="$cert/server.key" \
  nohup dotnet "$data/bin/Stubs.dll" "$data" > "$data/stubs.log" 2>&1 &
echo $! > "$data/stubs.pid"
for _ in $(seq 1 60); do
  if curl -s -o /dev/null https://api.weather.gov/points/0,0; then echo "stand-ins running (pid $(cat "$data/stubs.pid"), data $data)"; exit 0; fi
  sleep 1
done
echo "stand-ins did not start:"; cat "$data/stubs.log"; exit 1
