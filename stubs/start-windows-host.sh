#!/usr/bin/env bash
# Starts the Windows tray host on this Linux machine: its win-x64 self-contained build runs under
# Wine on a virtual display, with the Wave Link stand-in placed where the host finds and launches
# Wave Link (C:\Program Files\Elgato\Wave Link\Elgato Wave Link.exe) and already running.
# Wine runs x86-64 Windows builds on x86-64 machines only.
# Stop everything with: WINEPREFIX=<prefix> wineserver -k
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
export WINEPREFIX=${WINEPREFIX:-$root/.wine-host} WINEDEBUG=${WINEDEBUG:--all}

if ! command -v wine >/dev/null || ! command -v Xvfb >/dev/null || ! command -v xauth >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends wine wine64 xvfb xauth >/dev/null
fi

build=$root/.wine-build
dotnet publish WaveLinkControl.Windows -c Release -r win-x64 --self-contained -o "$build/host" -v quiet -nologo -clp:ErrorsOnly
dotnet publish stubs/WaveLinkStandIn -c Release -r win-x64 --self-contained -o "$build/standin" -v quiet -nologo -clp:ErrorsOnly

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:91
  if ! xdpyinfo -display "$DISPLAY" >/dev/null 2>&1 && [ ! -e /tmp/.X11-unix/X91 ]; then
    Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
    sleep 2
  fi
fi
# A new prefix is made without Wine's Mono and Gecko, which would ask to be downloaded.
WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i >/dev/null 2>&1 || true

drive=$WINEPREFIX/drive_c
waveLink="$drive/Program Files/Elgato/Wave Link"
mkdir -p "$waveLink"
cp -r "$build/standin/." "$waveLink/"
mv -f "$waveLink/WaveLinkStandIn.exe" "$waveLink/Elgato Wave Link.exe"
wine "C:\\Program Files\\Elgato\\Wave Link\\Elgato Wave Link.exe" 1884 --write-ws-info >"$build/standin.log" 2>&1 &
sleep 3
logs=$(find "$drive/users" -maxdepth 1 -mindepth 1 -type d ! -name Public | head -n 1)/AppData/Local/Wave\ Link\ Control/Logs
started() { cat "$logs"/*.jsonl 2>/dev/null | grep '"bridge.core_started"' || true; }
before=$(started | wc -l)
# Under Wine, .NET's W^X memory mapping crashed the CLR mid update download (0x80131506), so it is off.
DOTNET_EnableWriteXorExecute=0 wine "$build/host/WaveLinkControl.Windows.exe" >"$build/host.log" 2>&1 &

port=""
for _ in $(seq 1 90); do
  if [ "$(started | wc -l)" -gt "$before" ]; then
    port=$(started | tail -n 1 | sed -n 's/.*"port":\([0-9]*\).*/\1/p')
    break
  fi
  sleep 1
done
echo "Wine prefix:  $WINEPREFIX (display $DISPLAY)"
echo "Log folder:   $logs"
echo "Bridge port:  ${port:-not started yet; see the log folder}"
