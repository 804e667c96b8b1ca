#!/bin/bash
# Builds everything (the native stand-ins, the solution) and runs the tests under Mono and Xvfb,
# with the stand-ins' registry and serial folders in a temporary folder of this run.
# Exits non-zero when the build or a test fails.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
make -C stubs
dotnet build ClickSupervisor.slnx -c Release

RUN=$(mktemp -d)
trap 'rm -rf "$RUN"' EXIT
mkdir -p "$RUN/registry" "$RUN/serial"
export CLICK_REGISTRY_DIR=$RUN/registry CLICK_SERIAL_DIR=$RUN/serial
export LD_LIBRARY_PATH=$ROOT/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export FONTCONFIG_FILE=$ROOT/fonts.conf
RUNNER=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
set +e -o pipefail
xvfb-run -a -s "-screen 0 1024x768x24" mono "$RUNNER" Tests/bin/Release/net48/Tests.dll "$@" | tee "$RUN/xunit.log"
status=$?
set -- $(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$RUN/xunit.log" | tail -1 | grep -o '[0-9]*')
[ $# -eq 4 ] && echo "$(($1 - $2 - $3 - $4)) passed, $(($2 + $3)) failed, $4 skipped"
exit $status
