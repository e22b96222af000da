#!/usr/bin/env bash
# Starts the cash-machine stand-in with the port, user name and password of src/app.config, then
# the example host that plays the POS. The plug-in's log goes to plugin.log.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo -clp:ErrorsOnly\;NoSummary stubs/FrontHost/FrontHost.csproj
dotnet build -v q -nologo -clp:ErrorsOnly\;NoSummary stubs/SolvanoDevice/SolvanoDevice.csproj
setting() { sed -n "/name=\"$1\"/{n;s/.*<value>\(.*\)<\/value>.*/\1/p}" src/app.config; }
port=$(setting PortNumber)
dotnet stubs/SolvanoDevice/bin/Debug/net10.0/SolvanoDevice.dll --port "$port" --user "$(setting UserName)" --password "$(setting Password)" </dev/null &
trap 'kill $! 2>/dev/null || true' EXIT
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe 2>plugin.log
