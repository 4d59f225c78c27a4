#!/bin/bash
# Builds the launcher, the native stand-ins and the tests, then runs the tests under Xvfb inside a private
# network namespace that has only loopback, so no test can reach an outside address. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
bash stubs/native/build.sh "$work/lib"
dotnet build tests/ObviTia.Tests.csproj -c Release
sox -n -r 16000 -c 1 -b 16 "$work/input.wav" synth 2 sine 440 vol 0.5
export LD_LIBRARY_PATH="$work/lib" WINMM_INPUT_FILE="$work/input.wav" WINMM_OUTPUT_FILE="$work/output.pcm"
unshare --net bash -c '
    set -o pipefail
    ip link set lo up
    Xvfb :87 -screen 0 1024x768x24 -nolisten tcp -noreset >/dev/null 2>&1 &
    xvfb=$!
    until DISPLAY=:87 xdpyinfo >/dev/null 2>&1; do sleep 0.2; done
    status=0
    DISPLAY=:87 dotnet test tests/ObviTia.Tests.csproj -c Release --no-build "$@" 2>&1 | tee "'"$work"'/test.log" || status=$?
    kill $xvfb; wait $xvfb
    exit $status' run "$@" || status=$?
summary=$(grep -Eo "Failed: +[0-9]+, Passed: +[0-9]+" "$work/test.log" | tail -1)
failed=$(echo "$summary" | grep -Eo "Failed: +[0-9]+" | grep -Eo "[0-9]+" || echo 1)
passed=$(echo "$summary" | grep -Eo "Passed: +[0-9]+" | grep -Eo "[0-9]+" || echo 0)
echo "tests: ${passed:-0} passed, ${failed:-1} failed"
exit ${status:-0}
