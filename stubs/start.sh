#!/usr/bin/env bash
# Starts the agent on this machine: stubs/start.sh [agent arguments]
# Builds the agent when it is missing or older than its source, sets up the stand-ins
# (stubs/env.sh: native libraries, printers, Xvfb when DISPLAY is unset), then runs the agent
# under Mono. CALVONEX_AGENT_DIR chooses the data folder.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
exe=$root/src/bin/Debug/net48/CalvoNex.Agent.exe
if [ ! -f "$exe" ] || [ -n "$(find "$root/src" "$here" -name '*.cs*' -newer "$exe" -not -path '*/obj/*' -not -path '*/bin/*' | head -1)" ]; then
  dotnet build "$root/src" -nologo -v q >&2
fi
. "$here/env.sh"
exec mono "$exe" "$@"
