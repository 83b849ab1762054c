#!/usr/bin/env bash
# Starts the stand-ins in stubs/ (see README.md) on this machine, points the app at them through
# CONNECTHUB_CLOUD_URL and trusts their certificate through SSL_CERT_FILE, runs the given command,
# then stops them. With no command, they run until Ctrl-C.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
data="${CONNECTHUB_STANDIN_DATA:-$root/.standin}"
port="${CONNECTHUB_STANDIN_PORT:-5443}"
mkdir -p "$data"

dotnet build "$root/stubs/CloudStandIn/CloudStandIn.csproj" -nologo -v q -clp:ErrorsOnly
dotnet "$root/stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll" "$data/cloud" "$port" > "$data/cloud.log" 2>&1 &
cloud=$!
trap 'kill $cloud 2>/dev/null || true' EXIT
for _ in $(seq 1 120); do
  grep -q "ready" "$data/cloud.log" && break
  kill -0 $cloud 2>/dev/null || { cat "$data/cloud.log"; exit 1; }
  sleep 0.5
done

export CONNECTHUB_CLOUD_URL="https://localhost:$port"
export SSL_CERT_FILE="$data/cloud/ca-bundle.pem"
export CONNECTHUB_STANDIN_DATA="$data"
if [ $# -eq 0 ]; then
  echo "Stand-ins running (log: $data/cloud.log). In another shell:"
  echo "  export CONNECTHUB_CLOUD_URL=$CONNECTHUB_CLOUD_URL SSL_CERT_FILE=$SSL_CERT_FILE"
  wait $cloud
else
  "$@"
fi
