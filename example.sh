#!/usr/bin/env bash
# Builds, starts a Clover terminal stand-in and runs the example till (TCPOS FrontEnd's part): type its commands, or pipe them in.
. "$(dirname "$0")/tools/setup.sh"
setup
start_terminal main --tip 10
tail -n 0 -f "$TERMINALS/main.log" | grep --line-buffered "^SCREEN" | sed -u 's/^SCREEN/    terminal/' &
port=$(grep -o '127.0.0.1:[0-9]*' "$TERMINALS/main.log" | cut -d: -f2)
run=(); [ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
PATH="$ROOT/stubs/browser:$PATH" "${run[@]}" mono "$ROOT/example/bin/Debug/net48/Example.exe" "$port"
