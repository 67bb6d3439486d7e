#!/usr/bin/env bash
# Starts the add-in in the stand-in SOLIDWORKS program (stubs/SolidWorks/Host), with the quoting upload
# stand-in listening on http://127.0.0.1:8765/upload/. Commands are read from standard input.
# ./start.sh --register | --unregister writes or removes the add-in's registry keys.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update >&2
  apt-get install -y mono-devel xvfb >&2
fi
host=stubs/SolidWorks/Host/bin/Debug/net48/Host.exe
server=stubs/QuotingServer/bin/Debug/net48/QuotingServer.exe
if [ ! -f "$host" ] || [ ! -f "$server" ]; then
  dotnet build stubs/SolidWorks/Host/Host.csproj >&2
  dotnet build stubs/QuotingServer/QuotingServer.csproj >&2
fi
export MONO_IOMAP=all
if [ "${1:-}" != "--register" ] && [ "${1:-}" != "--unregister" ]; then
  mono "$server" http://127.0.0.1:8765/upload/ &
  trap 'kill $! 2>/dev/null' EXIT
fi
if [ -n "${DISPLAY:-}" ]; then
  mono "$host" "$@"
else
  xvfb-run -a mono "$host" "$@"
fi
