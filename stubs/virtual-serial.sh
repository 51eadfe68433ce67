#!/usr/bin/env bash
# Stand-in for the card reader's serial adapter: for each name in PORTS (default ttyMDB0) socat
# links two pseudo-terminals, /dev/NAME for the library and /dev/NAME.reader for the reader
# stand-in (stubs/MdbReader). COMMAND then runs in a mount namespace of its own, where a tmpfs on
# /sys/class/tty holds NAME/device/tty, so that SerialPort.GetPortNames lists /dev/NAME and MyPort
# opens it. Needs root, socat and unshare. Exits with COMMAND's status.
# Use: PORTS="ttyMDB0 ttyMDB1" bash stubs/virtual-serial.sh COMMAND...
export PORTS="${PORTS:-ttyMDB0}"
pids=()
for n in $PORTS; do
  socat pty,raw,echo=0,link=/dev/$n pty,raw,echo=0,link=/dev/$n.reader &
  pids+=($!)
done
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
for n in $PORTS; do
  until [ -e /dev/$n ] && [ -e /dev/$n.reader ]; do sleep 0.1; done
done
unshare -m bash -c 'mount -t tmpfs tty /sys/class/tty &&
  for n in $PORTS; do mkdir -p /sys/class/tty/$n/device/tty; done && exec "$@"' - "$@"
