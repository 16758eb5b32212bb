#!/usr/bin/env bash
# Stand-in for plugging the shifter in by USB (a device is not rebuilt). Runs COMMAND with one serial
# port, /dev/ttyACM<n>, that SerialPort.GetPortNames lists alone, and exports SHIFTER_DEVICE, the
# other end of that line, for the shifter stand-in or a test. socat makes the pty pair; unshare -m
# puts a tmpfs over /sys/class/tty that holds just ttyACM<n>/device/tty. Needs root, socat and
# util-linux's unshare.
set -euo pipefail
n=0
while [ -e "/dev/ttyACM$n" ]; do n=$((n + 1)); done
dir=$(mktemp -d)
export SHIFTER_DEVICE="$dir/shifter" SHIFTER_PORT="ttyACM$n"
socat "pty,raw,echo=0,link=/dev/$SHIFTER_PORT" "pty,raw,echo=0,link=$SHIFTER_DEVICE" &
trap 'kill $! 2>/dev/null; rm -rf "$dir" "/dev/$SHIFTER_PORT"' EXIT
while [ ! -e "/dev/$SHIFTER_PORT" ] || [ ! -e "$SHIFTER_DEVICE" ]; do kill -0 $!; sleep 0.1; done
unshare -m sh -c 'mount -t tmpfs tty /sys/class/tty && mkdir -p "/sys/class/tty/$SHIFTER_PORT/device/tty" && exec "$@"' sh "$@"
