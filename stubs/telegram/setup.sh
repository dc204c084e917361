#!/bin/sh
# Makes the Bot API stand-in reachable as https://api.telegram.org on this machine: a local test CA and a
# server certificate in the folder given (default /tmp/spirit-telegram), the CA trusted by the system and
# by Mono (cert-sync), and the name pointed at 127.0.0.2 in /etc/hosts (127.0.0.1:443 is the relay's).
set -e
d="${1:-/tmp/spirit-telegram}"
host=api.telegram.org
mkdir -p "$d"
cd "$d"
if [ ! -f api.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Spirit Telegram Test CA" -keyout ca.key -out ca.crt >/dev/null 2>&1
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout api.key -out api.csr >/dev/null 2>&1
  printf "subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\n" "$host" > ext.cnf
  openssl x509 -req -in api.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile ext.cnf -out api.crt >/dev/null 2>&1
fi
cp ca.crt /usr/local/share/ca-certificates/spirit-telegram-test-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
grep -q " $host" /etc/hosts || echo "127.0.0.2 $host" >> /etc/hosts
echo "https://$host"
