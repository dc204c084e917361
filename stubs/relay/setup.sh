#!/bin/sh
# Makes a stand-in reachable over HTTPS under a real host name on this machine: a local test CA and a
# server certificate <name>.crt/.key in the folder given, the CA trusted by the system and by Mono
# (cert-sync), and the name pointed at a loopback address in /etc/hosts.
# Defaults: the relay stand-in, https://spirit-relay-test.local.workers.dev, /tmp/spirit-relay, 127.0.0.1.
#   sh setup.sh [folder] [host] [address] [name]
set -e
d="${1:-/tmp/spirit-relay}"
host="${2:-spirit-relay-test.local.workers.dev}"
ip="${3:-127.0.0.1}"
name="${4:-relay}"
mkdir -p "$d"
cd "$d"
if [ ! -f "$name.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Spirit $name Test CA" -keyout ca.key -out ca.crt >/dev/null 2>&1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$name.key" -out "$name.csr" >/dev/null 2>&1
  printf "subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\n" "$host" > ext.cnf
  openssl x509 -req -in "$name.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile ext.cnf -out "$name.crt" >/dev/null 2>&1
fi
cp ca.crt "/usr/local/share/ca-certificates/spirit-$name-test-ca.crt"
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
grep -q " $host" /etc/hosts || echo "$ip $host" >> /etc/hosts
echo "https://$host"
