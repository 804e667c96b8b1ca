#!/bin/bash
# Starts Click! Supervisor with the stand-ins of stubs/ (see the README): the registry and the
# serial ports live in folders under $CLICK_RUN (.run by default), COM3 is the stand-in device
# bus's pseudo-terminal, which also answers on 127.0.0.1:$CLICK_TCP_PORT (5050 by default), and
# HKEY_LOCAL_MACHINE\Hardware\DeviceMap\SerialComm lists COM3. Arguments go to the program, such
# as "Serial COM3 9600 none one 500" or "IP 127.0.0.1 5050 500". Without a display it runs under
# Xvfb. Build first with ./test.sh (or make -C stubs && dotnet build -c Release).
cd "$(dirname "$0")"
ROOT=$PWD
RUN=${CLICK_RUN:-$ROOT/.run}
export CLICK_REGISTRY_DIR=$RUN/registry CLICK_SERIAL_DIR=$RUN/serial
export LD_LIBRARY_PATH=$ROOT/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export FONTCONFIG_FILE=$ROOT/fonts.conf
SERIALCOMM="$CLICK_REGISTRY_DIR/HKEY_LOCAL_MACHINE/Hardware/DeviceMap/SerialComm"
mkdir -p "$SERIALCOMM" "$CLICK_SERIAL_DIR"
printf '1\nCOM3' > "$SERIALCOMM/Serial0"

python3 stubs/clickbus.py "${CLICK_DEVICES:-stubs/devices.json}" --serial COM3 --tcp "${CLICK_TCP_PORT:-5050}" > "$RUN/bus.log" 2>&1 &
BUS=$!
trap 'kill $BUS 2>/dev/null' EXIT
until grep -q ready "$RUN/bus.log" 2>/dev/null; do
    kill -0 $BUS 2>/dev/null || { cat "$RUN/bus.log"; exit 1; }
    sleep 0.1
done

cd GarnoLia/bin/Release/net48
if [ -n "$DISPLAY" ]; then
    mono "Click! Supervisor.exe" "$@"
else
    xvfb-run -a -s "-screen 0 1024x768x24" mono "Click! Supervisor.exe" "$@"
fi
