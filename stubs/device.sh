#!/usr/bin/env bash
# STAND-IN for plugging a USB device in and out: starts a device stand-in of stubs/Devices on a
# pseudo-terminal (socat) linked as /dev/ttyUSBn, and writes its key under Mono's registry
# (…\Enum\USB\VID_xxxx&PID_yyyy\000n\Device Parameters, PortName = the link), as Windows does.
# Usage (through stubs/env.sh): device.sh plug gauge|ble|156 N; device.sh unplug N;
# device.sh drop N (the BLE dongle drops its link from the device side).
stubs=$(cd "$(dirname "$0")" && pwd)
reg=${MONO_REGISTRY_PATH:?run through stubs/env.sh}
enum="$reg/LocalMachine/system/currentcontrolset/enum"
n=${3:-$2}
case "$1" in
plug)
  case "$2" in
    gauge) id="vid_0403&pid_6001" ;;
    ble) id="vid_0451&pid_16ca" ;;
    156) id="vid_10c4&pid_ea60" ;;
    *) echo "unknown device: $2" >&2; exit 2 ;;
  esac
  bash "$0" unplug "$n"
  setsid socat PTY,link=/dev/ttyUSB$n,raw,echo=0 EXEC:"mono $stubs/Devices/bin/Debug/Devices.exe $2 $reg/ttyUSB$n.drop" >/dev/null 2>"$reg/ttyUSB$n.log" &
  echo $! > "$reg/ttyUSB$n.pid"
  for _ in $(seq 50); do [ -e /dev/ttyUSB$n ] && break; sleep 0.1; done
  key="$enum/usb/$id/$(printf %04d "$n")"
  # Built outside the Enum tree and moved in whole: Mono keeps the values a key had when first opened.
  mkdir -p "$reg/ttyUSB$n.new/device parameters" "$(dirname "$key")"
  printf '<values>\n<value name="PortName"\ntype="string">/dev/ttyUSB%s</value>\n</values>' "$n" > "$reg/ttyUSB$n.new/device parameters/values.xml"
  mv -T "$reg/ttyUSB$n.new" "$key"
  ln -sfn usb "$enum/USB"
  echo "$key" > "$reg/ttyUSB$n.key"
  ;;
unplug)
  [ -f "$reg/ttyUSB$n.pid" ] && kill -- "-$(cat "$reg/ttyUSB$n.pid")" 2>/dev/null
  rm -f /dev/ttyUSB$n "$reg/ttyUSB$n.pid"
  [ -f "$reg/ttyUSB$n.key" ] && rm -rf "$(cat "$reg/ttyUSB$n.key")" "$reg/ttyUSB$n.key"
  true
  ;;
drop) touch "$reg/ttyUSB$n.drop" ;;
*) echo "usage: device.sh plug gauge|ble|156 N | unplug N | drop N" >&2; exit 2 ;;
esac
