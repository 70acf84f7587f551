#!/usr/bin/env bash
# Installs what is missing, builds, starts the Clover terminal stand-ins that the tests need, and runs the tests.
. "$(dirname "$0")/tools/setup.sh"
setup
start_terminal main --tip 10
start_terminal offline --offline true
start_terminal declined --declined true
start_terminal slow --customer-seconds 60
xvfb-run -a dotnet test "$ROOT/tests/Plugin.Clover.Tests.csproj" --no-build
