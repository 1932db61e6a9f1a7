#!/usr/bin/env bash
# Starts the stand-in supply behind socat on a port in a temporary folder, runs the example
# against it with the arguments given (voltage, pause ms, current limit), then stops the stand-in.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo stubs/SorensenSupply >/dev/null
dotnet build -v q -nologo example >/dev/null
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/ttySorensen" \
    EXEC:"dotnet stubs/SorensenSupply/bin/Debug/net10.0/SorensenSupply.dll ${LOAD_OHMS:-10} ${RATED_VOLTS:-33}" \
    2> >(sed -u 's/^/supply: /' >&2) &
trap 'kill $! 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/ttySorensen" ]; do sleep 0.1; done
dotnet run --no-build --project example -- "$dir/ttySorensen" "$@"
