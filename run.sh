#!/bin/bash
# Installs what is missing (as root, from Debian's packages), builds, starts the translation
# services stand-in and, without a display, Xvfb; then "./run.sh test" runs the tests and
# "./run.sh" starts the program, whose page messages are typed on standard input.
set -e
cd "$(dirname "$0")"

packages="mono-runtime libmono-system-windows-forms4.0-cil libmono-system-net-http4.0-cil libgdiplus
  ca-certificates-mono xvfb xdotool curl openssl gcc"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

dotnet build -nologo -v q src/STOUniversalTranslator
stubs/TranslationServer/start.sh

if [ -z "$DISPLAY" ] || [ "$1" = test ]; then
    n=99
    while [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1920x1080x24 >/dev/null 2>&1 &
    trap "kill $! 2>/dev/null" EXIT
    export DISPLAY=":$n"
    while [ ! -e "/tmp/.X11-unix/X$n" ]; do sleep 0.2; done
fi

if [ "$1" = test ]; then
    (cd tests && npm ci --silent && node --test)
    dotnet test tests
else
    mono src/STOUniversalTranslator/bin/Debug/net48/STOUniversalTranslator.exe
fi
