#!/usr/bin/env bash
# ./build.sh            restore and build every project of ProcessMap.sln
# ./build.sh test       build, then run the xunit tests under Mono (Xvfb gives the forms a display)
# ./build.sh client URL start the editor client with a launch URL, as ClickOnce would
# ./build.sh site N     start the example site of EPiServer N (4, 5, 6, 7) on http://127.0.0.1/
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build ProcessMap.sln -nologo -v q -clp:NoSummary
case "${1:-}" in
  test)
    packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
    runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
    xvfb-run -a mono "$runner" tests/bin/Debug/net48/ProcessMap.Tests.dll -parallel none "${@:2}" | tee /tmp/processmap-tests.log || true
    grep -E '^=== TEST EXECUTION SUMMARY|Total: ' /tmp/processmap-tests.log | tail -1 |
      sed -E 's/.*Total: *([0-9]+), Errors: *([0-9]+), Failed: *([0-9]+), Skipped: *([0-9]+).*/\1 \2 \3 \4/' |
      { read total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; [ "$((failed + errors))" = 0 ]; }
    ;;
  site)
    exec examples/site.sh "${@:2}"
    ;;
  client)
    exec mono 001_ProcessMapClient/bin/Debug/net48/ProcessMap.Client.exe "$2"
    ;;
esac
