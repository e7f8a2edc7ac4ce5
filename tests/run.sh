#!/bin/bash
# Builds the stand-ins in stubs/, starts the module stand-in on a pseudo-terminal, runs every
# test against it and stops it again, whatever the result.
set -e
cd "$(dirname "$0")/.."
work=$(mktemp -d)
gcc -shared -fPIC -o "$work/serial_signals.so" stubs/serial_signals.c -ldl
gcc -shared -fPIC -o "$work/lib_dfu.so" stubs/lib_dfu.c
python3 stubs/module_device.py "$work/module" > "$work/module.log" &
module=$!
trap 'kill $module; rm -rf "$work"' EXIT
for i in $(seq 50); do [ -e "$work/module" ] && break; sleep 0.1; done
dotnet build tests
MODULE_PORT="$work/module" MODULE_LOG="$work/module.log" LD_LIBRARY_PATH="$work" \
	LD_PRELOAD="$work/serial_signals.so" dotnet test tests --no-build
