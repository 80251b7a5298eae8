#!/usr/bin/env bash
# Starts the PTZ Camera Audio Tracker on this Linux machine with the device stand-ins of this
# folder, all on 127.0.0.1:
#   stubs/start.sh service   the web API as the tray starts it (Production settings and page)
#   stubs/start.sh tray      the tray application under Mono and Xvfb, which starts the web API
# Run as root: the camera stand-in listens on port 80, the Fenlanix stand-in on UDP port 45, and the
# settings file lives under /usr/share. The stand-ins read the files named by CAMERA_PRESETS,
# FENLANIX_READINGS and SHURE_POSITIONS (by default the examples here); edit them while the
# stand-ins run to change the presets or move the talker. Ctrl-C ends everything it started.
set -euo pipefail
mode="${1:?usage: stubs/start.sh service|tray}"
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/../TrackingEngineWebApi/bin/Release/net10.0"
settings='/usr/share/Selnevel\PTZ Camera Audio Tracker'

dotnet build -c Release "$here/../TrackingEngineWebApi" >/dev/null
for stub in camera fenlanix shure; do dotnet build "$here/$stub.cs" >/dev/null; done

# Program.cs takes its settings file from CommonApplicationData (/usr/share) and its page from a
# folder named .\CameraAudioTrackingWebApp: on Linux a backslash is part of a file name.
[ -f "$settings/appsettings.json" ] || { mkdir -p "$settings"; cp "$out/appsettings.json" "$settings/"; }
ln -sfn CameraAudioTrackingWebApp "$out/.\\CameraAudioTrackingWebApp"

trap 'trap - EXIT; kill 0' EXIT
dotnet run --no-build "$here/camera.cs" -- "${CAMERA_PRESETS:-$here/camera-presets.txt}" &
dotnet run --no-build "$here/fenlanix.cs" -- "${FENLANIX_READINGS:-$here/fenlanix-readings.txt}" &
dotnet run --no-build "$here/shure.cs" -- "${SHURE_POSITIONS:-$here/shure-positions.txt}" &
until ss -Hlnt | grep -q '127.0.0.1:80 ' && ss -Hlnt | grep -q ':2202 ' && ss -Hlnu | grep -q ':45 '; do sleep 0.2; done

cd "$out"
if [ "$mode" = service ]; then
  ASPNETCORE_ENVIRONMENT=Production ./TrackingEngineWebApi
  exit
fi

# The tray: Debian's Mono runs it; Xvfb and trayer give its icon a screen and a system tray.
command -v mono Xvfb trayer xdotool >/dev/null || { apt-get update && apt-get install -y mono-complete xvfb trayer xdotool; }
dotnet build -c Release "$here/../TrackingEngineTrayApplication" >/dev/null
# Stand-ins for the tray's Windows paths, which Mono takes literally: it starts
# .\TrackingEngineWebApi.exe in the folder .\, reads the service's settings file as the single name
# ...Tracker\appsettings.json, and opens the page by running its URL as a relative path.
ln -sfn TrackingEngineWebApi ".\\TrackingEngineWebApi.exe"
ln -sfn TrackingEngineWebApi TrackingEngineWebApi.exe
ln -sfn . ".\\"
ln -sfn "$settings/appsettings.json" "$settings\\appsettings.json"
port=$(sed -n 's#.*"Url": *"[^"]*:\([0-9]*\)".*#\1#p' "$settings/appsettings.json" | head -1)
mkdir -p "http:/localhost:$port"
cat > "http:/localhost:$port/index.html" <<'BROWSER'
#!/bin/sh
# Stand-in browser: Mono runs the URL the tray opens as this file; it fetches the page and prints it.
url=$(echo "$0" | sed 's#.*http:/*#http://#')
echo "browser stand-in opens $url"
curl -s "$url"
BROWSER
chmod +x "http:/localhost:$port/index.html"

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1024x768x24 &
  sleep 1
fi
trayer --edge bottom --align right --widthtype request --height 32 --transparent false --tint 0xffffff &
sleep 1
ASPNETCORE_ENVIRONMENT=Production mono "$here/../TrackingEngineTrayApplication/bin/Release/net48/TrackingEngineTrayApplication.exe"
