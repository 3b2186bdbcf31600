#!/usr/bin/env bash
# Starts the MongoStandIn on 127.0.0.1:27017, then the example on http://127.0.0.1:5080;
# stopping the example (Ctrl+C) stops the stand-in with it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalbeLor.Helper.slnx
dotnet stubs/MongoStandIn/bin/Debug/net10.0/MongoStandIn.dll 27017 &
mongo=$!
trap 'kill $mongo' EXIT
cd example
dotnet run --no-build --no-launch-profile
