#!/bin/sh
# Joins the security module stand-in to a serial line: socat makes a pty, links it as $1
# (default /dev/ttyS0, which takes the place of a real node there; the link goes when socat ends)
# and runs the stand-in on the pty's other side. Build first: dotnet build stubs/SecurityModule -c Release
dir=$(cd "$(dirname "$0")" && pwd)
dll=$(ls "$dir"/bin/Release/net10.0/SecurityModule.dll "$dir"/bin/Debug/net10.0/SecurityModule.dll 2>/dev/null | head -n 1)
[ -n "$dll" ] || { echo "build the stand-in first: dotnet build $dir -c Release" >&2; exit 1; }
exec socat pty,raw,echo=0,link="${1:-/dev/ttyS0}" EXEC:"dotnet $dll"
