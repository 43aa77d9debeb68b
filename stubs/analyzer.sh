#!/usr/bin/env bash
# Stand-in for the analyzer, a device these machines lack: socat makes a pseudo-terminal linked at
# $ANALYZER_PORT whose peer (cat) sends back each line it receives. The script builds ptyioctl.c,
# an LD_PRELOAD shim that lets Mono's SerialPort open the pty, runs the given command with the
# stand-in up, LD_PRELOAD and MONO_IOMAP=all set, and then stops the stand-in.
# Usage: stubs/analyzer.sh COMMAND [ARGS...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export ANALYZER_PORT=${ANALYZER_PORT:-/tmp/torlafen-analyzer}
mkdir -p "$here/bin"
gcc -shared -fPIC -O2 -o "$here/bin/ptyioctl.so" "$here/ptyioctl.c" -ldl
rm -f "$ANALYZER_PORT"
socat PTY,link="$ANALYZER_PORT",raw,echo=0 EXEC:cat &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; wait $socat_pid 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -e "$ANALYZER_PORT" ] && break; sleep 0.1; done
export LD_PRELOAD="$here/bin/ptyioctl.so${LD_PRELOAD:+:$LD_PRELOAD}" MONO_IOMAP=all
"$@"
