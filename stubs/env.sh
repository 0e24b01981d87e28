# Sourced by stubs/start.sh and .ci/run: the stand-ins' environment. Builds the native stand-ins
# (winspool.drv, wintrust.dll) when missing or older than their source, sets up the stand-in
# printers (stubs/printers.sh), starts Xvfb when DISPLAY is unset (its pid in $xvfb), and puts
# stubs/lib on LD_LIBRARY_PATH and stubs/bin (explorer.exe) on PATH.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/lib"
for lib in winspool.drv:-lcups wintrust.dll:; do
  name=${lib%%:*}
  so=$stubs/lib/lib$name.so
  if [ ! -f "$so" ] || [ "$stubs/${name%.*}.c" -nt "$so" ] || [ "$stubs/utf16.h" -nt "$so" ]; then
    gcc -shared -fPIC -O2 -o "$so" "$stubs/${name%.*}.c" ${lib#*:}
  fi
done
bash "$stubs/printers.sh"
xvfb=
if [ -z "${DISPLAY:-}" ]; then
  n=99
  while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x1024x24 >/dev/null 2>&1 &
  xvfb=$!
  export DISPLAY=:$n
  for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
fi
export LD_LIBRARY_PATH=$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$stubs/bin:$PATH
