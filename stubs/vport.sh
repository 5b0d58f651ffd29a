#!/usr/bin/env bash
# Stand-in serial line for the drive (run as root): runs a command with a virtual serial port,
# /dev/ttyUSB0, that SerialPort.GetPortNames() lists, its far end at $VFD_FAR. By default the
# stand-in drive (stubs/StandInDrive) answers on the far end; --free leaves the far end to the
# command. Usage: stubs/vport.sh [--free] COMMAND...
set -e
[ -n "$VPORT_INSIDE" ] || VPORT_INSIDE=1 exec unshare -m "$0" "$@"
free=
[ "$1" != --free ] || { free=1; shift; }
dir=$(mktemp -d)
export VFD_FAR=$dir/far
# .NET lists a port only where /sys/class/tty/NAME/device/tty and /dev/NAME exist
mount -t tmpfs tmpfs /sys/class/tty
mkdir -p /sys/class/tty/ttyUSB0/device/tty
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$VFD_FAR" &
socat=$!
# the drive lets go of the far end before socat ends
trap 'exec 3>&-; [ -z "$drive" ] || wait $drive; kill $socat; rm -rf "$dir"' EXIT
until [ -e /dev/ttyUSB0 ] && [ -e "$VFD_FAR" ]; do sleep 0.1; done
if [ -z "$free" ]; then
    # the drive runs until this script ends and closes its input
    mkfifo "$dir/in"
    dotnet run --project "$(dirname "$0")/StandInDrive" -- "$VFD_FAR" < "$dir/in" > >(tee "$dir/log") &
    drive=$!
    exec 3> "$dir/in"
    until grep -qs listening "$dir/log"; do sleep 0.2; done
fi
"$@"
