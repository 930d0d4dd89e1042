#!/usr/bin/env bash
# Runs a command with the environment that the stand-ins of stubs/ need: the modem-line library
# (built here with gcc) preloaded, Mono's registry in MONO_REGISTRY_PATH, DF5000_STUBS naming
# this folder. Usage: bash stubs/env.sh COMMAND [ARGS...]
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$stubs/bin"
if [ "$stubs/modemlines.c" -nt "$stubs/bin/modemlines.so" ]; then
  gcc -shared -fPIC -o "$stubs/bin/modemlines.so" "$stubs/modemlines.c" -ldl || exit 1
fi
export LD_PRELOAD="$stubs/bin/modemlines.so"
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-/tmp/df5000-registry}
export DF5000_STUBS="$stubs"
mkdir -p "$MONO_REGISTRY_PATH"
exec "$@"
