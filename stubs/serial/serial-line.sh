#!/usr/bin/env bash
# Stand-in serial line: socat joins two ptys, $SERIAL_DIR/ttyA and $SERIAL_DIR/ttyB, and the ioctl
# shim lets Mono's SerialPort open them. Runs the given command with SERIAL_A, SERIAL_B and
# LD_PRELOAD set, then takes the line down.
#   bash stubs/serial/serial-line.sh COMMAND [ARGS...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export SERIAL_DIR=${SERIAL_DIR:-/tmp/configurator-serial}
mkdir -p "$SERIAL_DIR"
gcc -shared -fPIC -o "$SERIAL_DIR/ioctl-shim.so" "$here/ioctl-shim.c" -ldl
socat pty,raw,echo=0,link="$SERIAL_DIR/ttyA" pty,raw,echo=0,link="$SERIAL_DIR/ttyB" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
for _ in $(seq 50); do [ -e "$SERIAL_DIR/ttyB" ] && break; sleep 0.1; done
export SERIAL_A=$SERIAL_DIR/ttyA SERIAL_B=$SERIAL_DIR/ttyB
LD_PRELOAD="$SERIAL_DIR/ioctl-shim.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
