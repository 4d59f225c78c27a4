#!/bin/sh
# Starts the installer or the installed launcher against the stand-ins of the shard's hosts, inside
# the test network described in the README's "Start" section (stand-in for the shard's fixed addresses), as root:
#   stubs/start.sh installer            the installer (a copy of the launcher build output)
#   stubs/start.sh launcher [DIR ...]   one installed launcher per DIR (default: $HOME/ClassicBramero of the run)
#   stubs/start.sh exec CMD [ARG ...]   CMD inside the running test network, with the run's environment
# SHARD_SECRET=... gives the main shard stand-in another shared secret than LauncherConfig's.
# Everything lives in run/ (git-ignored): its own HOME, logs, the served client folder, audio files.
set -eu
STUBS=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$STUBS")
RUN=$ROOT/run
LOUT=$ROOT/src/bin/Release/net48

if [ "${1:-}" = exec ]; then
    shift
    [ -f "$RUN/ns.pid" ] || { echo "start.sh: no test network is running" >&2; exit 1; }
    exec nsenter -t "$(cat "$RUN/ns.pid")" --net --mount --wd="$PWD" -- sh -c '. "$0"; exec "$@"' "$RUN/env.sh" "$@"
fi

if [ "${1:-}" = __inner ]; then
    MODE=$2
    shift 2
    NETNS=$(readlink /proc/$$/ns/net)
    # Every process of this network namespace was started by this run.
    ours() {
        for p in /proc/[0-9]*; do
            [ "${p#/proc/}" != $$ ] && [ "$(readlink "$p/ns/net" 2>/dev/null)" = "$NETNS" ] && echo "${p#/proc/}"
        done
        return 0
    }
    launchers_running() {
        for pid in $(ours); do
            tr '\0' ' ' 2> /dev/null < "/proc/$pid/cmdline" | grep -Eq 'aresuo\.exe|ObviTia\.exe' && return 0
        done
        return 1
    }
    cleanup() {
        trap - EXIT INT TERM
        rm -f "$RUN/ns.pid"
        pids=$(ours)
        [ -z "$pids" ] || kill $pids 2>/dev/null || true
        sleep 1
        pids=$(ours)
        [ -z "$pids" ] || kill -9 $pids 2>/dev/null || true
        echo "start.sh: stopped; logs in $RUN"
    }
    trap cleanup EXIT
    trap 'exit 130' INT TERM

    ip link set lo up
    ip addr add 203.0.113.10/32 dev lo
    ip addr add 192.168.1.175/32 dev lo
    mount --bind "$RUN/hosts" /etc/hosts

    SHARD="$STUBS/shard/bin/Release/net10.0/Shard.dll"
    SECRET=${SHARD_SECRET:-$(sed -n 's/.*SharedSecret = "\(.*\)";.*/\1/p' "$ROOT/src/LauncherConfig.cs")}
    dotnet "$SHARD" --name main --log "$RUN/shard-main.log" --accounts "$STUBS/accounts.txt" --secret "$SECRET" \
        --require-auth --game 203.0.113.10:2593 --https 203.0.113.10:2594 \
        --https 203.0.113.10:443 --cert "$RUN/tls/server.pem" --key "$RUN/tls/server.key" \
        --files "$RUN/served" --base-url https://shard.example/client/ --remove "$RUN/remove_files.txt" \
        --rtc-url wss://shard.example/rtc/ &
    dotnet "$SHARD" --name local --log "$RUN/shard-local.log" --accounts "$STUBS/accounts.txt" --secret "$SECRET" \
        --game 127.0.0.1:2593 --http 192.168.1.175:8766 &
    if [ -z "${DISPLAY:-}" ]; then
        n=100
        while [ -e /tmp/.X$n-lock ] || [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
        Xvfb :$n -screen 0 1280x1024x24 -nolisten tcp > "$RUN/xvfb.log" 2>&1 &
        DISPLAY=:$n
        while [ ! -e /tmp/.X11-unix/X$n ]; do sleep 0.2; done
        echo "start.sh: Xvfb on $DISPLAY"
    fi
    for log in shard-main shard-local; do
        t=0
        until grep -q ready "$RUN/$log.log" 2>/dev/null; do
            t=$((t + 1))
            [ $t -lt 100 ] || { echo "start.sh: $log did not start" >&2; exit 1; }
            sleep 0.3
        done
    done

    export HOME="$RUN/home" DISPLAY MONO_IOMAP=all PATH="$STUBS:$PATH" EXPLORER_LOG="$RUN/explorer.log"
    export LD_LIBRARY_PATH="$RUN/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
    unset XDG_CONFIG_HOME
    cat > "$RUN/env.sh" <<EOF
export HOME='$HOME' DISPLAY='$DISPLAY' MONO_IOMAP=all PATH='$PATH' EXPLORER_LOG='$EXPLORER_LOG' LD_LIBRARY_PATH='$LD_LIBRARY_PATH'
export WINMM_INPUT_FILE='$RUN/audio/mic-1.wav' WINMM_OUTPUT_FILE='$RUN/audio/out-exec.pcm'
EOF
    echo $$ > "$RUN/ns.pid"

    i=0
    for dir in "$@"; do
        i=$((i + 1))
        text="Launcher $i speaking. Testing the voice chat, one, two, three."
        if ! { espeak-ng -w "$RUN/audio/tmp.wav" "$text" && sox "$RUN/audio/tmp.wav" -r 16000 -c 1 -b 16 "$RUN/audio/mic-$i.wav"; }; then
            sox -n -r 16000 -c 1 -b 16 "$RUN/audio/mic-$i.wav" synth 4 sine $((300 + 100 * i))
        fi
        rm -f "$RUN/audio/tmp.wav"
        exe=aresuo.exe
        [ "$MODE" = installer ] && exe=ObviTia.exe
        echo "start.sh: mono $exe in $dir (DISPLAY=$DISPLAY)"
        (cd "$dir" && WINMM_INPUT_FILE="$RUN/audio/mic-$i.wav" WINMM_OUTPUT_FILE="$RUN/audio/out-$i.pcm" exec mono "$exe") &
    done
    # The launcher restarts itself after replacing aresuo.exe, and the installer starts the
    # launcher, so the run waits for every launcher process of this network, not for one PID.
    sleep 3
    while launchers_running; do sleep 1; done
    exit 0
fi

MODE=${1:-}
case $MODE in
    installer|launcher) shift ;;
    *) sed -n '2,9p' "$0" >&2; exit 2 ;;
esac
[ "$(id -u)" = 0 ] || { echo "start.sh: run as root (it makes a network namespace)" >&2; exit 1; }
[ ! -f "$RUN/ns.pid" ] || ! kill -0 "$(cat "$RUN/ns.pid")" 2>/dev/null || { echo "start.sh: a run is active (use start.sh exec)" >&2; exit 1; }

# Builds a project when a file under it is newer than its output.
build() {
    if [ ! -f "$2" ] || [ -n "$(find "$1" \( -name bin -o -name obj \) -prune -o -type f -newer "$2" -print | head -n 1)" ]; then
        echo "start.sh: building $1"
        (cd "$1" && dotnet build -c Release -nologo -v q > "$RUN/build.log" 2>&1) || { cat "$RUN/build.log"; exit 1; }
        touch "$2"
    fi
}
mkdir -p "$RUN"
build "$ROOT/src" "$LOUT/ObviTia.exe"
build "$STUBS/shard" "$STUBS/shard/bin/Release/net10.0/Shard.dll"
build "$STUBS/classicuo" "$STUBS/classicuo/bin/Release/net48/ClassicUO.exe"
mkdir -p "$RUN/home" "$RUN/native" "$RUN/audio" "$RUN/tls" "$RUN/served/ClassicUO" "$RUN/installer"
[ ! -f "$STUBS/native/build.sh" ] || sh "$STUBS/native/build.sh" "$RUN/native"

# The served client folder: the launcher as aresuo.exe with its DLLs, ru/ and rtc/, the game client
# stand-in, and made-up game data files (kept across runs, so a change to them stays served).
S=$RUN/served
cp "$LOUT/ObviTia.exe" "$S/aresuo.exe"
cp "$LOUT/ObviTia.exe.config" "$S/aresuo.exe.config"
cp "$LOUT"/*.dll "$S/"
cp -r "$LOUT/ru" "$LOUT/rtc" "$S/"
cp "$STUBS/classicuo/bin/Release/net48/ClassicUO.exe" "$S/ClassicUO/"
[ -f "$S/map0.mul" ] || head -c 300000 /dev/urandom > "$S/map0.mul"
[ -f "$S/tiledata.mul" ] || head -c 120000 /dev/urandom > "$S/tiledata.mul"
[ -f "$RUN/remove_files.txt" ] || echo obsolete.txt > "$RUN/remove_files.txt"
rm -rf "$RUN/installer"/*
cp -r "$LOUT"/. "$RUN/installer/"
printf '127.0.0.1 localhost\n203.0.113.10 shard.example status.example\n' > "$RUN/hosts"

# A throwaway CA and a server certificate for both names and the address (also as a DNS entry, the
# form Mono matches an address against), trusted by Mono under the run's HOME.
T=$RUN/tls
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Stand-in test CA" -keyout "$T/ca.key" -out "$T/ca.pem" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2> /dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=shard.example" -keyout "$T/server.key" -out "$T/server.csr" 2> /dev/null
printf 'subjectAltName=DNS:shard.example,DNS:status.example,IP:203.0.113.10,DNS:203.0.113.10\nextendedKeyUsage=serverAuth\n' > "$T/ext.cnf"
openssl x509 -req -in "$T/server.csr" -CA "$T/ca.pem" -CAkey "$T/ca.key" -CAcreateserial -days 2 \
    -extfile "$T/ext.cnf" -out "$T/server.pem" 2> /dev/null
rm -rf "$RUN/home/.config/.mono"
HOME="$RUN/home" cert-sync --quiet --user "$T/ca.pem"

if [ "$MODE" = installer ]; then
    set -- "$RUN/installer"
elif [ $# = 0 ]; then
    set -- "$RUN/home/ClassicBramero"
fi
for dir in "$@"; do
    [ "$MODE" = installer ] || [ -f "$dir/aresuo.exe" ] || { echo "start.sh: no aresuo.exe in $dir (run start.sh installer first)" >&2; exit 1; }
done
rm -f "$RUN/shard-main.log" "$RUN/shard-local.log"
exec unshare --net --mount sh "$STUBS/start.sh" __inner "$MODE" "$@"
