#!/usr/bin/env bash
# Starts the stand-in cloud service (stubs/CloudService) on 127.0.0.1, points SyncDrive at it
# (registry value SNCConfigHost) and runs SyncDrive under Xvfb. Arguments go to the service,
# e.g. --update 2.0.0.0 --installer FILE. Run the README's build command first.
set -euo pipefail
cd "$(dirname "$0")"
port="${SYNCDRIVE_PORT:-8090}"
store="${SYNCDRIVE_STORE:-$HOME/.syncdrive-cloud}"
user="${SYNCDRIVE_USER:-alice:secret}"

mono stubs/CloudService/bin/Debug/net48/CloudService.exe --port "$port" --store "$store" --user "$user" "$@" > cloud-service.log 2>&1 &
service=$!
trap 'kill $service 2>/dev/null' EXIT
# A service that ends at once (a wrong option) has printed its usage: show it and stop.
until grep -q listening cloud-service.log; do kill -0 $service 2>/dev/null || { cat cloud-service.log; exit 1; }; sleep 0.2; done

# The Debug build keeps its settings under SyncDriveDebug (PathManager).
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalvaRia\SyncDriveDebug", "SNCConfigHost", "http://127.0.0.1:'"$port"'/");'
# trayer is the desktop's tray the icon sits in.
xvfb-run -a -s "-screen 0 1024x768x24" sh -c 'trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 & exec mono bin/Debug/net48/SyncDrive.exe'
