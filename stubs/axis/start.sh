#!/bin/sh
# Builds and starts the Axis stand-in (see the top comment of Program.cs); the process becomes the server (exec),
# so `kill <pid>` (SIGTERM) stops it cleanly.  Usage: stubs/axis/start.sh --dir <folder> [--https-port N] [--proxy-port N]
set -e
here=$(cd "$(dirname "$0")" && pwd)
art=${AXIS_STUB_ARTIFACTS:-/tmp/art-axis}
dotnet build "$here" --artifacts-path "$art" -nologo -v q >&2
exec dotnet "$art/bin/Solid.Stubs.Axis/debug/Solid.Stubs.Axis.dll" "$@"
