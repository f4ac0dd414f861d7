#!/bin/bash
# Builds the updater and the Windows API stand-in, then starts the updater (on $DISPLAY) against
# the update server stand-in serving stubs/data; with "test", builds and runs the tests instead.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/libUser32.so stubs/winapi.c
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs" PRELOAD="$PWD/stubs/libUser32.so"
SERVED_DIR=$PWD/stubs/data
[ "$1" = test ] && export SERVED_DIR=$(mktemp -d)
python3 stubs/server.py 8765 "$SERVED_DIR" 2>/dev/null & SERVER=$!
trap 'kill $SERVER; [ "$1" != test ] || rm -rf "$SERVED_DIR"' EXIT
if [ "$1" = test ]
then
	dotnet build tests -v q -nologo
	cd tests/bin/Debug/net48
	LD_PRELOAD=$PRELOAD http_proxy=http://127.0.0.1:8765 mono xunit.console.exe Tests.dll -noappdomain
else
	dotnet build src -v q -nologo
	cd src/bin/Debug/net48
	LD_PRELOAD=$PRELOAD http_proxy=http://127.0.0.1:8765 mono RedUpdate.exe
fi
