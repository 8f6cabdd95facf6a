#!/bin/bash
# Starts the translation services stand-in on 127.0.0.1:443 (or $PORT), replacing an instance this
# script started there before. Extra arguments go to the server (--quota=N, --apikey=K). Run as root: on its
# first run it makes a throwaway CA and certificate, trusts the CA (Mono's store follows through
# ca-certificates-mono) and points the services' host names at this machine.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
certs="$here/certs"
port="${PORT:-443}"
hosts="api.mymemory.translated.net translate.googleapis.com libretranslate.com"

if [ ! -f "$certs/server.crt" ]; then
    mkdir -p "$certs"
    # Each CA gets its own name and file: Mono picks an issuer by name, and another checkout's CA
    # stays trusted beside it.
    name="translation-stand-in-$(date +%s%N)"
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" \
        -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=api.mymemory.translated.net" \
        -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > "$certs/ext.cnf"
    openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
        -days 365 -extfile "$certs/ext.cnf" -out "$certs/server.crt" 2>/dev/null
    cp "$certs/ca.crt" "/usr/local/share/ca-certificates/$name.crt"
    update-ca-certificates >/dev/null 2>&1
fi
grep -q "^127.0.0.1 $hosts\$" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts

if [ -f "$certs/server-$port.pid" ]; then
    pid="$(cat "$certs/server-$port.pid")"
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
[ -f "$here/bin/Release/net10.0/TranslationServer.dll" ] || dotnet build -nologo -v q -c Release "$here"
dotnet "$here/bin/Release/net10.0/TranslationServer.dll" --urls "https://127.0.0.1:$port" \
    --Kestrel:Certificates:Default:Path="$certs/server.crt" --Kestrel:Certificates:Default:KeyPath="$certs/server.key" \
    --Logging:LogLevel:Default=Warning "$@" >"$certs/server-$port.log" 2>&1 &
echo $! > "$certs/server-$port.pid"
for _ in $(seq 100); do
    curl -s -o /dev/null "https://translate.googleapis.com:$port/translate_a/single?sl=en&tl=de&q=a" && exit 0
    sleep 0.2
done
echo "translation stand-in did not start; see $certs/server-$port.log" >&2
exit 1
