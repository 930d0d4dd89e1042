#!/usr/bin/env bash
# Builds and starts the program under Mono through the serial-event launcher (SerialEvents.exe),
# with the chosen device stand-in plugged in as /dev/ttyUSB0. Usage: bash stubs/start.sh [none|gauge|ble|156]
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/DF5000.slnx" -v q -nologo || exit 1
if [ "${1:-none}" != none ]; then
  bash "$root/stubs/env.sh" bash "$root/stubs/device.sh" plug "$1" 0 || exit 1
  trap 'bash "$root/stubs/env.sh" bash "$root/stubs/device.sh" unplug 0' EXIT
fi
cd "$root/DF_5000Meter/bin/Debug" && bash "$root/stubs/env.sh" mono "$root/stubs/SerialEvents/bin/Debug/SerialEvents.exe" DF_5000Meter.exe
