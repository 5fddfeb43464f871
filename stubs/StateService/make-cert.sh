#!/bin/bash
# Makes a self-signed certificate for localhost, trusts it for Mono (cert-sync --user) and gives it
# to Mono's HttpListener for PORT (~/.config/.mono/httplistener/PORT.cer and PORT.pvk).
# Usage: make-cert.sh [PORT]   (default 8443)
set -e
port=${1:-8443}
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
mkdir -p ~/.config/.mono/httplistener
openssl x509 -in "$dir/cert.pem" -outform DER -out ~/.config/.mono/httplistener/$port.cer
openssl rsa -in "$dir/key.pem" -outform PVK -pvk-none -out ~/.config/.mono/httplistener/$port.pvk 2>/dev/null
cert-sync --quiet --user "$dir/cert.pem"
rm -rf "$dir"
