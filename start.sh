#!/usr/bin/env bash
# Starts RemoteViewer: a panel stand-in in netns rvpanel (in the background, log in DATA/panel.log)
# and the app in the Android host in netns rvphone, taking typed commands from the terminal.
# Usage: ./start.sh [--data DIR] [-- PANEL OPTIONS]   (panel options default to: --name "Panel 1")
set -euo pipefail
cd "$(dirname "$0")"
data=./data
if [ "${1:-}" = "--data" ]; then data=$2; shift 2; fi
[ "${1:-}" = "--" ] && shift
panel_args=("$@")
[ ${#panel_args[@]} -eq 0 ] && panel_args=(--name "Panel 1")

host=stubs/AndroidHost/bin/Debug/net48/AndroidHost.exe
panel=stubs/Panel/bin/Debug/net48/Panel.exe
if [ ! -f "$host" ] || [ ! -f "$panel" ] || [ -n "$(find src stubs -path '*/obj' -prune -o -path '*/bin' -prune -o -newer "$host" -type f -print -quit)" ]; then
  dotnet build RemoteViewer.sln
fi
bash .ci/netns.sh
mkdir -p "$data"

ip netns exec rvpanel mono "$panel" "${panel_args[@]}" >"$data/panel.log" 2>&1 &
panel_pid=$!
trap 'kill $panel_pid 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM HUP
ip netns exec rvphone mono "$host" --data "$data"
