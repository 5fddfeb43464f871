#!/bin/bash
# Makes a self-signed certificate for localhost once (kept in ~/.config/.mono/httplistener and
# reused after, so that only one is ever trusted), trusts it for Mono (cert-sync --user) and gives
# it to Mono's HttpListener for PORT (~/.config/.mono/httplistener/PORT.cer and PORT.pvk).
# Usage: make-cert.sh [PORT]   (default 8443)
set -e
port=${1:-8443}
dir=~/.config/.mono/httplistener
mkdir -p "$dir"
if [ ! -f "$dir/localhost.pem" ] || [ ! -f "$dir/localhost.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -keyout "$dir/localhost.key" -out "$dir/localhost.pem" 2>/dev/null
fi
openssl x509 -in "$dir/localhost.pem" -outform DER -out "$dir/$port.cer"
openssl rsa -in "$dir/localhost.key" -outform PVK -pvk-none -out "$dir/$port.pvk" 2>/dev/null
cert-sync --quiet --user "$dir/localhost.pem"
