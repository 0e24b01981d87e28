#!/usr/bin/env bash
# Starts the agent on this machine: stubs/start.sh [agent arguments]
# Builds what is missing, sets up the stand-in printers (stubs/printers.sh), starts Xvfb when
# DISPLAY is unset, puts the native stand-ins (winspool.drv, wintrust.dll) on LD_LIBRARY_PATH and
# stubs/bin (explorer.exe) on PATH, then runs the agent under Mono. CALVONEX_AGENT_DIR chooses
# the data folder.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
exe=$root/src/bin/Debug/net48/CalvoNex.Agent.exe
if [ ! -f "$exe" ] || [ -n "$(find "$root/src" "$here" -name '*.cs*' -newer "$exe" -not -path '*/obj/*' -not -path '*/bin/*' | head -1)" ]; then
  dotnet build "$root/src" -nologo -v q >&2
fi
mkdir -p "$here/lib"
for lib in winspool.drv:-lcups wintrust.dll:; do
  name=${lib%%:*}
  so=$here/lib/lib$name.so
  if [ ! -f "$so" ] || [ "$here/${name%.*}.c" -nt "$so" ] || [ "$here/utf16.h" -nt "$so" ]; then
    gcc -shared -fPIC -O2 -o "$so" "$here/${name%.*}.c" ${lib#*:}
  fi
done
"$here/printers.sh"
if [ -z "$DISPLAY" ]; then
  n=99
  while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:$n
  for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
fi
export LD_LIBRARY_PATH=$here/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$here/bin:$PATH
exec mono "$exe" "$@"
