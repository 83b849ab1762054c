#!/usr/bin/env bash
# Starts the stand-ins in stubs/ (see README.md) on this machine, points the app at them through
# CONNECTHUB_CLOUD_URL and trusts their certificate through SSL_CERT_FILE, runs the given command
# (with the desktop's browser stand-in, stubs/Browser/xdg-open, first on its PATH), then stops
# them. With no command, they run until Ctrl-C.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
data="${CONNECTHUB_STANDIN_DATA:-$root/.standin}"
port="${CONNECTHUB_STANDIN_PORT:-5443}"
mkdir -p "$data"

for project in CloudStandIn PrinterStandIn Plugins/EVLEBEXPrinterSearch Plugins/USBPrinterSearch Plugins/PanelApkSender Plugins/StandInPrinter; do
  dotnet build "$root/stubs/$project/$(basename $project).csproj" -nologo -v q -clp:ErrorsOnly
done

pids=()
trap 'kill ${pids[@]} 2>/dev/null || true' EXIT
start() { # name, dll, args...
  local name=$1 dll=$2
  shift 2
  dotnet "$root/stubs/$name/bin/Debug/net10.0/$dll" "$@" > "$data/$name.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 1 120); do
    grep -q "ready" "$data/$name.log" && return 0
    kill -0 ${pids[-1]} 2>/dev/null || { cat "$data/$name.log"; exit 1; }
    sleep 0.5
  done
  echo "$name did not start" >&2
  exit 1
}
start CloudStandIn CloudStandIn.dll "$data/cloud" "$port"
# The cloud hands the plug-ins out: the search and panel plug-ins as default DLLs, the printer's
# in the series folders the cloud made (named after BrivaVo.Common's version as the hub names them).
for plugin in EVLEBEXPrinterSearch USBPrinterSearch PanelApkSender; do
  cp "$root/stubs/Plugins/$plugin/bin/Debug/net10.0/$plugin.dll" "$data/cloud/dlls/default/defaultdll2/"
done
for series in "$data"/cloud/dlls/series/*/; do
  cp "$root/stubs/Plugins/StandInPrinter/bin/Debug/net10.0/StandInPrinter.dll" "$series"
done
start PrinterStandIn PrinterStandIn.dll "$data/printers"

export CONNECTHUB_CLOUD_URL="https://localhost:$port"
export SSL_CERT_FILE="$data/cloud/ca-bundle.pem"
export CONNECTHUB_STANDIN_DATA="$data"
export CONNECTHUB_USB_DEVICES="$data/printers/usb"
if [ $# -eq 0 ]; then
  echo "Stand-ins running (logs: $data/CloudStandIn.log, $data/PrinterStandIn.log). In another shell:"
  echo "  export CONNECTHUB_CLOUD_URL=$CONNECTHUB_CLOUD_URL SSL_CERT_FILE=$SSL_CERT_FILE CONNECTHUB_USB_DEVICES=$CONNECTHUB_USB_DEVICES"
  wait
else
  PATH="$root/stubs/Browser:$PATH" "$@"
fi
