#!/usr/bin/env bash
# Starts the PTZ Camera Audio Tracker on this Linux machine with the device stand-ins of this
# folder, all on 127.0.0.1:
#   stubs/start.sh service   the web API as the tray starts it (Production settings and page)
# Run as root: the camera stand-in listens on port 80, the Fenlanix stand-in on UDP port 45, and the
# settings file lives under /usr/share. The stand-ins read the files named by CAMERA_PRESETS,
# FENLANIX_READINGS and SHURE_POSITIONS (by default the examples here); edit them while the
# stand-ins run to change the presets or move the talker. Ctrl-C ends everything it started.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/../006_TrackingEngineWebApi/bin/Release/net10.0"
settings='/usr/share/Selnevel\PTZ Camera Audio Tracker'

dotnet build -c Release "$here/../006_TrackingEngineWebApi" >/dev/null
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
ASPNETCORE_ENVIRONMENT=Production ./TrackingEngineWebApi
