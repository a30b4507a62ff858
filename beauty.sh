#!/usr/bin/env bash
# The README's two commands: "test" installs what is missing, builds everything and runs the tests;
# "start [arguments]" starts the Setup program with the stand-ins from stubs/.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
packages="mono-complete ca-certificates-mono xvfb xauth gcc openssl"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
# XDG_DESKTOP_DIR=" ": Mono reports a blank Desktop folder, which Setup.Shortcut skips (no COM here).
export LD_LIBRARY_PATH="$root/stubs/bin" MONO_PATH="$root/stubs/bin" XDG_DESKTOP_DIR=" "
# Points beauty-demo.example (Release.Host) at this machine, trusts a development CA for Mono and
# starts the origin stand-in (stubs/origin-server.py) unless it runs.
# Each CA gets its own name: cert-sync drops a CA that replaces one of the same name from the BTLS store.
certs="$root/stubs/certs"
grep -q " beauty-demo.example" /etc/hosts || echo "127.0.0.1 beauty-demo.example" >> /etc/hosts
if [ ! -f "$certs/server.crt" ]; then
    mkdir -p "$certs"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Beauty OS development CA $(date +%s)" \
        -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=beauty-demo.example" \
        -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
    openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
        -days 3650 -extfile <(echo "subjectAltName=DNS:beauty-demo.example") -out "$certs/server.crt" 2>/dev/null
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/beauty-demo-ca.crt; then
    cp "$certs/ca.crt" /usr/local/share/ca-certificates/beauty-demo-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
if ! pgrep -f "$root/stubs/origin-server.py" >/dev/null; then
    pkill -f "stubs/origin-server.py" || true
    mkdir -p "$root/stubs/bin"
    setsid python3 "$root/stubs/origin-server.py" >>"$root/stubs/bin/origin.log" 2>&1 </dev/null &
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
fi
case "${1:-}" in
test)
    xvfb-run -a dotnet test "$root/tests/BeautyOS.Tests.csproj" -c Release ;;
start)
    shift
    setup="$root/001_part/bin/Release/net48/BeautyOS-Setup.exe"
    dotnet build "$root/001_part/BeautyOS-Setup.csproj" -c Release -nologo -v q >&2
    if [ -n "${DISPLAY:-}" ]; then exec mono "$setup" "$@"; fi
    exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$setup" "$@" ;;
*)
    echo "usage: beauty.sh test | start [--launch | --uninstall | ...]" >&2; exit 2 ;;
esac
