#!/usr/bin/env bash
# Stand-in for launching the installed app: builds the host, starts the licence-server and Zoho analytics
# stand-ins on free local ports, points JalveDex's server settings at this machine, runs the host (its
# arguments are passed on, e.g. --serial ABC-123) and stops the servers.
set -e
cd "$(dirname "$0")/../.."
for p in stubs/Host/JalveDex.Host.csproj stubs/LicenseServer/LicenseServer.csproj stubs/ZohoAnalytics/ZohoAnalytics.csproj; do
    dotnet build "$p" -v q -nologo -clp:NoSummary >/dev/null
done

free_port() { local p; while :; do p=$((20000 + RANDOM % 20000)); (: >/dev/tcp/127.0.0.1/$p) 2>/dev/null || { echo $p; return; }; done; }
wait_port() { for _ in $(seq 100); do (: >/dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.1; done; }
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
licence=$(free_port)
dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll "$licence" & pids+=($!)
zoho=$(free_port)
dotnet stubs/ZohoAnalytics/bin/Debug/net10.0/ZohoAnalytics.dll "$zoho" & pids+=($!)
wait_port "$licence"; wait_port "$zoho"

export JALVEDEX_LICENSE_URL=http://127.0.0.1:$licence
export JALVEDEX_ZOHO_ACCOUNTS_URL=http://127.0.0.1:$zoho JALVEDEX_ZOHO_ANALYTICS_URL=http://127.0.0.1:$zoho
export JALVEDEX_UPDATE_URL=${JALVEDEX_UPDATE_URL:-http://127.0.0.1:$licence/label_update.txt}
dotnet stubs/Host/bin/Debug/net10.0/JalveDex.Host.dll "$@"
