#!/usr/bin/env bash
# Runs a command with the serial stand-ins for the hardware (stubs/SerialDevices: simulated
# Motion 2, Heater 2 and PatchPad Evo on pseudo-terminals) attached as /dev/ttyUSB90, 91, ... so
# that .NET's SerialPort.GetPortNames lists them. Needs root: it works in a private mount namespace
# (unshare -m) where a tmpfs over /sys/class/tty holds only the stand-ins' entries and an overlay
# over /dev holds the ttyUSB9x links; nothing outside that namespace changes.
#
#   stubs/run-with-devices.sh                      # dotnet run --project Obvavia.LinLab3
#   stubs/run-with-devices.sh dotnet test tests/LinLab3.Tests
#   LINLAB_SIM_SERIAL=m2,h2 LINLAB_SIM_M2_VER=3.70 stubs/run-with-devices.sh ...
# Environment: see stubs/SerialDevices/README.md.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$here")

if [ "${LINLAB_SIM_INNER:-}" != 1 ]; then
    [ "$(id -u)" = 0 ] || { echo "run-with-devices.sh: needs root (unshare -m, mount)" >&2; exit 1; }
    work=$(mktemp -d /tmp/linlab-sim.XXXXXX)     # mount point, removed again once the namespace is gone
    set +e
    LINLAB_SIM_INNER=1 LINLAB_SIM_WORK="$work" unshare -m --propagation private "$0" "$@"
    rc=$?
    rmdir "$work" 2>/dev/null
    exit $rc
fi
unset LINLAB_SIM_INNER
[ $# -gt 0 ] || set -- dotnet run --project "$root/Obvavia.LinLab3"

out=$(dotnet build "$root/stubs/SerialDevices/SerialDevices.csproj" -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
dll=$root/stubs/SerialDevices/bin/Debug/net10.0/SerialDevices.dll

work=$LINLAB_SIM_WORK
unset LINLAB_SIM_WORK
mount -t tmpfs linlab-sim "$work"
mkdir -p "$work/sys" "$work/tty" "$work/upper" "$work/ovl" "$work/pts"
export LINLAB_SIM_PORTS_FILE="$work/ports" LINLAB_SIM_USB_DIR="$work/sys/devices/usb9"
dotnet "$dll" > "$work/sim.out" &
sim=$!
cleanup() {
    kill "$sim" 2>/dev/null || true; wait "$sim" 2>/dev/null || true
}
trap cleanup EXIT
for _ in $(seq 100); do [ -s "$LINLAB_SIM_PORTS_FILE" ] && break; kill -0 "$sim" || exit 1; sleep 0.1; done
[ -s "$LINLAB_SIM_PORTS_FILE" ] || { echo "run-with-devices.sh: stand-ins did not start" >&2; exit 1; }

# /sys/class/tty: one entry per stand-in, shaped like a USB CDC port
# (ttyUSB9x -> .../usb9/9-N/9-N:1.0/tty/ttyUSB9x; device -> the interface, whose uevent has
# PRODUCT=vid/pid/bcd; idVendor, idProduct and serial in its parent, the USB device).
n=0
while read -r kind pts usb rest; do
    name=ttyUSB$((90 + n)); dev="$work/sys/devices/usb9/9-$((n + 1))"; intf="$dev/9-$((n + 1)):1.0"
    mkdir -p "$intf/tty/$name"
    echo "${usb%%:*}" | tr A-F a-f > "$dev/idVendor"
    echo "${usb##*:}" | tr A-F a-f > "$dev/idProduct"
    echo "LINLABSIM$((n + 1))" > "$dev/serial"
    echo "LinLab stand-in $kind" > "$dev/product"
    echo 00 > "$intf/bInterfaceNumber"
    vid=$(echo "${usb%%:*}" | tr A-F a-f | sed 's/^0*//'); pid=$(echo "${usb##*:}" | tr A-F a-f | sed 's/^0*//')
    printf 'DEVTYPE=usb_interface\nDRIVER=cdc_acm\nPRODUCT=%s/%s/100\nINTERFACE=2/2/1\n' "$vid" "$pid" > "$intf/uevent"
    echo "$((166)):$((90 + n))" > "$intf/tty/$name/dev"
    ln -s ../../../"9-$((n + 1)):1.0" "$intf/tty/$name/device"
    ln -s "$intf/tty/$name" "$work/tty/$name"
    echo "$name $pts" >> "$work/links"
    echo "run-with-devices.sh: /dev/$name -> $pts ($kind $usb $rest)" >&2
    n=$((n + 1))
done < "$LINLAB_SIM_PORTS_FILE"
mount --bind "$work/tty" /sys/class/tty

# /dev: an overlay so the links exist only in this namespace; /dev/pts is carried over.
mount --bind /dev/pts "$work/pts"
mount -t overlay linlab-sim-dev -o "lowerdir=/dev,upperdir=$work/upper,workdir=$work/ovl" /dev
mount --move "$work/pts" /dev/pts
while read -r name pts; do ln -sfn "$pts" "/dev/$name"; done < "$work/links"

set +e
"$@"
rc=$?
exit $rc
