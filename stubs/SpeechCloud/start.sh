#!/usr/bin/env bash
# Starts the speech cloud stand-in (stubs/SpeechCloud) on https/wss with a local certificate for 127.0.0.1 that this
# machine is made to trust (system CA store; needs root). "start.sh trust" only makes and trusts the certificate.
# Usage: stubs/SpeechCloud/start.sh --urls https://127.0.0.1:7443 --model ggml-model.bin --Accounts:0:Email ... 
set -euo pipefail
dir=${STANDIN_CERT_DIR:-/tmp/obratia-standin-cert}
mkdir -p "$dir"
if [ ! -f "$dir/standin.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -keyout "$dir/standin.key" -out "$dir/standin.crt" 2>/dev/null
fi
if ! cmp -s "$dir/standin.crt" /usr/local/share/ca-certificates/obratia-standin.crt; then
  cp "$dir/standin.crt" /usr/local/share/ca-certificates/obratia-standin.crt
  update-ca-certificates >/dev/null
fi
[ "${1:-}" = trust ] && exit 0
exec dotnet run --project "$(dirname "$0")" -- --Kestrel:Certificates:Default:Path="$dir/standin.crt" \
  --Kestrel:Certificates:Default:KeyPath="$dir/standin.key" "$@"
