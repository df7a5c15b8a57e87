#!/usr/bin/env bash
# Starts the Windows Forms edition under Mono, with the stand-ins for setupapi.dll and the
# adapter's modem lines from stubs/native (built by setup.sh).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
native="$here/../stubs/native/lib"
export LD_LIBRARY_PATH="$native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$native/libmodemlines.so${LD_PRELOAD:+:$LD_PRELOAD}"
exec mono "$here/bin/Debug/net48/MbgwConfigurator.exe" "$@"
