#!/usr/bin/env bash
# Stand-in for a serial device, for machines that have none. It makes a pty pair with socat and,
# in a private mount namespace (needs root), shows the pair's port end to System.IO.Ports as the
# serial port /dev/tty20; modem-lines.c makes that port look as if the device asserts DSR. Then it
# runs the command it is given with SERIAL_PORT, the port name to open, and SERIAL_DEVICE, the
# device end, which whoever plays the device reads and writes as a plain file. socat ends after.
# Usage: bash stubs/serial-device.sh COMMAND [ARGUMENT...]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
gcc -shared -fPIC -o "$dir/modem-lines.so" "$stubs/modem-lines.c" -ldl
socat pty,raw,echo=0,link="$dir/port" pty,raw,echo=0,link="$dir/device" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; wait $socat_pid 2>/dev/null || true; rm -rf "$dir"' EXIT
for _ in $(seq 50); do
    if [ -e "$dir/port" ] && [ -e "$dir/device" ]; then
        break
    fi
    sleep 0.1
done

# System.IO.Ports lists an entry of /sys/class/tty as a port when it has device/tty and its /dev
# node exists; a pty is never listed, so a tmpfs there names tty20 alone, and the port end is
# bound over /dev/tty20. Nothing outside the namespace changes.
unshare -m bash -c '
    set -e
    dir=$1
    shift
    mount -t tmpfs tty /sys/class/tty
    mkdir -p /sys/class/tty/tty20/device/tty
    mount --bind "$(readlink -f "$dir/port")" /dev/tty20
    SERIAL_PORT=/dev/tty20 SERIAL_DEVICE=$dir/device LD_PRELOAD=$dir/modem-lines.so exec "$@"
' serial-device "$dir" "$@"
