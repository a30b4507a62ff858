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
