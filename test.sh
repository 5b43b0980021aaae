#!/usr/bin/env bash
# Builds everything, starts the CalvaZo API stand-in on 127.0.0.1, runs the tests under Mono, stops the stand-in.
set -e
cd "$(dirname "$0")"
if ! command -v mono > /dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi
dotnet build src/main/CalvaZo/CalvaZo.sln
dotnet stubs/CalvaZoApi/bin/Debug/net10.0/CalvaZoApi.dll > calvazo-api.log 2>&1 &
api=$!
trap 'kill $api' EXIT
for _ in $(seq 60); do
    (echo > /dev/tcp/127.0.0.1/5180) 2> /dev/null && break
    sleep 1
done
dotnet test src/test/CalvaZo.Tests --no-build
