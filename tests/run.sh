#!/bin/bash
# Installs what the tests need, builds every project and runs all tests (the tests start the stand-ins in stubs/ themselves).
set -e
cd "$(dirname "$0")/.."
# command:Debian package that provides it
tools="openssl:openssl"
need=()
for pair in $tools; do command -v ${pair%%:*} >/dev/null || need+=(${pair#*:}); done
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq && apt-get install -y -qq "${need[@]}"; fi
dotnet test Solid.sln "$@"
