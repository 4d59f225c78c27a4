#!/bin/sh
# Builds the native stand-ins for winmm.dll, user32.dll and WebView2Loader.dll with the machine's gcc:
#   stubs/native/build.sh OUTDIR  ->  OUTDIR/libwinmm.so, OUTDIR/libuser32.so, OUTDIR/libWebView2Loader.so
# Mono finds them for DllImport("winmm.dll") and the others when OUTDIR is on LD_LIBRARY_PATH.
# Needs gcc, libx11-dev and libxtst-dev.
set -e
out=${1:?usage: build.sh OUTDIR}
src=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
cc="${CC:-gcc} -O2 -Wall -shared -fPIC"
$cc -o "$out/libwinmm.so" "$src/winmm.c" -lpthread
$cc -o "$out/libuser32.so" "$src/user32.c" -lXtst -lX11 -lpthread
$cc -o "$out/libWebView2Loader.so" "$src/webview2loader.c"
