#!/usr/bin/env bash
# Runs the example against the gateway stand-in, started on 127.0.0.1 with a port chosen at run
# time and stopped again afterwards.
set -euo pipefail
cd "$(dirname "$0")/.."
for project in example/Example.csproj stubs/Gateway/Gateway.csproj; do
  out=$(dotnet build "$project" -nologo -v q) || { echo "$out"; exit 1; }
done
log=$(mktemp)
dotnet stubs/Gateway/bin/Debug/net10.0/Security.Stubs.Gateway.dll --urls http://127.0.0.1:0 >"$log" &
gateway=$!
trap 'kill $gateway 2>/dev/null; rm -f "$log"' EXIT
until url=$(grep -o 'http://127\.0\.0\.1:[0-9]*/' "$log"); do kill -0 $gateway; sleep 0.2; done
dotnet example/bin/Debug/net10.0/Security.Example.dll "$url"
