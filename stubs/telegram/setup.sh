#!/bin/sh
# Makes the Bot API stand-in reachable as https://api.telegram.org on this machine (certificate
# /tmp/spirit-telegram/api.crt of a local test CA trusted by Mono, hosts entry 127.0.0.2, since
# 127.0.0.1:443 is the relay's), through the relay stand-in's setup.
exec sh "$(dirname "$0")/../relay/setup.sh" "${1:-/tmp/spirit-telegram}" api.telegram.org 127.0.0.2 api
