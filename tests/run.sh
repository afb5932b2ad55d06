#!/bin/bash
# Installs what the tests need, builds every project and runs all tests (the tests start the stand-ins in stubs/ themselves).
set -e
cd "$(dirname "$0")/.."
# command:Debian package that provides it
tools="openssl:openssl osslsigncode:osslsigncode readelf:binutils llvm-mc-14:llvm-14 llvm-otool-14:llvm-14 llvm-lipo-14:llvm-14 ld64.lld-14:lld-14 python3:python3 node:nodejs npm:npm busybox:busybox 7zz:7zip dmg2img:dmg2img"
need=()
for pair in $tools; do command -v ${pair%%:*} >/dev/null || need+=(${pair#*:}); done
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq && apt-get install -y -qq "${need[@]}"; fi
# npm packages of the stand-ins (stubs/s3: the S3-compatible server s3rver)
(cd stubs/s3 && npm ci --no-audit --no-fund --loglevel=error)
# the stand-ins that the tests start carry this mark; whatever is left of them is ended at exit
export SOLID_TEST_RUN=$$.$RANDOM
trap 'rc=$?; for p in $(grep -las "SOLID_TEST_RUN=$SOLID_TEST_RUN" /proc/[0-9]*/environ | cut -d/ -f3); do [ "$p" = $$ ] || kill $p 2>/dev/null || true; done; exit $rc' EXIT
dotnet test Solid.sln "$@"
