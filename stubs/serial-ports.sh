#!/usr/bin/env bash
# STAND-IN for serial devices: this machine has no serial ports, so this script makes virtual ones.
#
#   stubs/serial-ports.sh NAME[=FILE]... -- COMMAND [ARGS...]
#
# Runs COMMAND with each NAME as a serial port and exits with COMMAND's status. Inside a private mount
# namespace a tmpfs over /sys/class/tty holds NAME/device/tty, so SerialPort.GetPortNames() lists
# /dev/NAME; socat joins the pty /dev/NAME (the program's side) to the pty /tmp/serial/NAME (the
# device's side). For NAME=FILE the script also plays the device: it writes FILE's bytes to the device
# side once a second and prints each line the program sends, prefixed with "NAME: ".
# Needs root, unshare and Debian's socat.
set -euo pipefail

if [ -z "${SERIAL_PORTS_NAMESPACE:-}" ]; then
    exec unshare -m --propagation private env SERIAL_PORTS_NAMESPACE=1 bash "$0" "$@"
fi

names=()
files=()
while [ $# -gt 0 ] && [ "$1" != "--" ]; do
    names+=("${1%%=*}")
    if [[ "$1" == *=* ]]; then files+=("${1#*=}"); else files+=(""); fi
    shift
done
if [ $# -lt 2 ]; then
    echo "usage: $0 NAME[=FILE]... -- COMMAND [ARGS...]" >&2
    exit 2
fi
shift

pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    for name in "${names[@]}"; do rm -f "/dev/$name" "/tmp/serial/$name"; done
}
trap cleanup EXIT

mount -t tmpfs tmpfs /sys/class/tty
mkdir -p /tmp/serial
fd=10
for i in "${!names[@]}"; do
    name="${names[$i]}"
    mkdir -p "/sys/class/tty/$name/device/tty"
    rm -f "/dev/$name" "/tmp/serial/$name"
    socat "pty,raw,echo=0,link=/dev/$name" "pty,raw,echo=0,link=/tmp/serial/$name" &
    pids+=($!)
    for _ in $(seq 100); do
        [ -e "/dev/$name" ] && [ -e "/tmp/serial/$name" ] && break
        sleep 0.05
    done
    # Both ends stay open here, so socat keeps running while the program or device side reopens.
    eval "exec $fd<>/dev/$name $((fd + 1))<>/tmp/serial/$name"
    fd=$((fd + 2))

    file="${files[$i]}"
    if [ -n "$file" ]; then
        ( while true; do cat "$file" > "/tmp/serial/$name"; sleep 1; done ) &
        pids+=($!)
        ( while IFS= read -r line; do printf '%s: %s\n' "$name" "${line%$'\r'}"; done < "/tmp/serial/$name" ) &
        pids+=($!)
    fi
done

status=0
"$@" || status=$?
exit $status
