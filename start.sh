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
until grep -q listening cloud-service.log; do sleep 0.2; done

# The Debug build keeps its settings under SyncDriveDebug (PathManager).
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalvaRia\SyncDriveDebug", "SNCConfigHost", "http://127.0.0.1:'"$port"'/");'
xvfb-run -a mono bin/Debug/net48/SyncDrive.exe
