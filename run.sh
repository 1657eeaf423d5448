#!/usr/bin/env bash
# Builds the Windows API stand-in and installs the server stand-in's packages, then starts Brinoren
# from its own folder with the portal stand-in (started when it is not running), or with `test`
# builds and runs the tests under Xvfb and icewm.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/libuser32.so stubs/windows.c
[ -d stubs/node_modules ] || npm --prefix stubs ci --silent
export LD_PRELOAD=$PWD/stubs/libuser32.so LD_LIBRARY_PATH=$PWD/stubs
if [ "$1" = test ]; then
  exec xvfb-run -a -s '-screen 0 1280x800x24' sh -c 'icewm >/dev/null 2>&1 & sleep 2; dotnet test tests/Brinoren.Tests'
fi
dotnet build src/Brinoren -nologo -v q
(exec 3<>/dev/tcp/localhost/3000) 2>/dev/null || { node stubs/server.js 3000 & sleep 1; }
cd src/Brinoren/bin/Debug/net48
exec mono Brinoren.exe
