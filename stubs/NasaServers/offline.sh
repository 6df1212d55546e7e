#!/usr/bin/env bash
# Stand-in for NASA's servers: runs CMD... in a network and mount namespace of its own, where the
# NASA host names the library uses resolve to 127.0.0.1 and stubs/NasaServers answers for them
# (http on 80, https on 443 with a self-signed certificate named by SSL_CERT_FILE). Needs root, and
# the solution built first. A temporary copy of data/ is served; NASA_SERVERS_DATA names it, so
# tests can write into it. XDG_CONFIG_HOME points at a fresh folder, so download caches start empty.
# Usage: bash stubs/NasaServers/offline.sh CMD [ARG...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
if [ "${NASA_SERVERS_INSIDE:-}" != 1 ]; then
  exec unshare --net --mount env NASA_SERVERS_INSIDE=1 bash "$0" "$@"
fi
work=$(mktemp -d)
server=""
trap '[ -n "$server" ] && kill "$server" 2>/dev/null; wait 2>/dev/null; rm -rf "$work"' EXIT
ip link set lo up
names="avdc.gsfc.nasa.gov acdisc.gsfc.nasa.gov acdisc.sci.gsfc.nasa.gov discnrt1.gesdisc.eosdis.nasa.gov urs.earthdata.nasa.gov"
printf '127.0.0.1 localhost %s\n' "$names" > "$work/hosts"
mount --bind "$work/hosts" /etc/hosts || exit 1
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=NasaServers \
  -addext "subjectAltName=DNS:avdc.gsfc.nasa.gov,DNS:urs.earthdata.nasa.gov" \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null || exit 1
cp -r "$here/data" "$work/data"
mkdir -p "$work/config"
export NASA_SERVERS_DATA="$work/data" NASA_SERVERS_CERT="$work/cert.pem" NASA_SERVERS_KEY="$work/key.pem"
export SSL_CERT_FILE="$work/cert.pem" XDG_CONFIG_HOME="$work/config"
dotnet "$here/bin/Debug/net10.0/NasaServers.dll" & server=$!
for _ in $(seq 100); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
  sleep 0.1
done
"$@"
