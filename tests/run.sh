#!/usr/bin/env bash
# One test for each use of the client, then the branches they rest on, all through the built
# bin/BiggSkyClient.exe and the stand-in server beside it. Run after the build, from the repo root.
C=$PWD/bin/BiggSkyClient.exe
T=$(mktemp -d)
export LOCALAPPDATA=$T/state NONE=$T/none       # the server under test's state; a folder with none
trap 'mono "$C" --shutdown >/dev/null 2>&1; rm -rf "$T"' EXIT
pass=0 fail=0

# check NAME EXIT PATTERN COMMAND...: the command's exit code and its whole output (stdout and
# stderr) must match; PATTERN is a shell glob, so * stands for anything and \\ for a backslash.
check() {
    local name=$1 rc=$2 want=$3 out got; shift 3
    out=$("$@" 2>&1); got=$?
    if [[ $got == "$rc" && $out == $want ]]; then pass=$((pass + 1))
    else fail=$((fail + 1)); printf 'FAIL %s: exit %s, output:\n%s\n' "$name" "$got" "$out"; fi
}

# Each use of the client
check "auto-start, then run a command" 0 "*starting the BiggSkyCLI server*ready*a b c" mono "$C" echo a "b c"
check "run: the server sees the client's folder" 0 "$T" sh -c "cd '$T' && mono '$C' pwd"
check "--status hides the token" 0 '{"event":"info","topic":"serve","running":true,"port":*}' mono "$C" --STATUS
check "--no-start runs on a running server" 0 "x" mono "$C" --no-start echo x
(sleep 2; mono "$C" --cancel >/dev/null 2>&1) &
check "--cancel stops the running command" 130 "cancelled" mono "$C" sleep 30
wait
# Under Mono the client sees Ctrl+C only on a terminal; its console asks the terminal for the
# cursor and waits about a second for an answer, so the key comes after three. script's own exit
# code is lost when the client ends before script's input does, so the client's is echoed, by
# bash: sh (dash), script's shell when SHELL is unset, dies of the Ctrl+C the client handles.
check "Ctrl+C cancels and relays the answer" 0 "*cancelled*exit 130*" \
    env SHELL="$BASH" script -qec "mono '$C' sleep 30; echo exit \$?" /dev/null \
    < <(sleep 3; printf '\003'; sleep 2)
# A folder where the marker goes keeps the server's command running: the second Ctrl+C ends the
# client (Mono's exit code 58, about a second later) while the command finishes on its own.
check "a second Ctrl+C ends the client" 0 "*cancelling the command*exit 58*" \
    env SHELL="$BASH" script -qec "mono '$C' sleep 10; echo exit \$?" /dev/null \
    < <(sleep 3; mkdir "$LOCALAPPDATA/BiggSkyCLI/cancel"
        sleep 0.5; printf '\003'; sleep 0.5; printf '\003'; sleep 4)
rmdir "$LOCALAPPDATA/BiggSkyCLI/cancel"
check "no command: usage" 2 "Usage: BiggSkyClient*" mono "$C"

# Requests and answers
check "quotes, backslashes and spaces arrive intact" 0 'say "hi" a\\b  x  y ' mono "$C" echo 'say "hi"' 'a\b' ' x  y '
check "options in any case are never forwarded" 0 "A B" mono "$C" echo A --No-Start B
check "the completion line gives the exit code, unprinted" 2 "unknown command: nosuch" mono "$C" nosuch

# Start failures and nothing running
printf '#!/bin/sh\nexec sleep 3\n' > "$T/mute"; chmod +x "$T/mute"
mkdir "$T/alone"; cp "$C" "$T/alone/"
check "--cli wins; a server that ends at start" 1 "*(/bin/false)*stopped at start (exit 1)*" \
    env LOCALAPPDATA="$NONE" BIGGSKY_CLI="$T/mute" mono "$C" --cli /bin/false echo x
check "BIGGSKY_CLI wins; no answer in --start-timeout" 1 "*($T/mute)*did not answer within 1 s." \
    env LOCALAPPDATA="$NONE" BIGGSKY_CLI="$T/mute" mono "$C" --start-timeout 1 echo x
check "--start-timeout that isn't a number: usage error" 2 "*--start-timeout needs a whole number*" \
    env LOCALAPPDATA="$NONE" mono "$C" --start-timeout 1x echo x
check "BiggSkyCLI.exe not found" 1 "*BiggSkyCLI.exe not found*" \
    env -u BIGGSKY_CLI -u ProgramFiles LOCALAPPDATA="$NONE" mono "$T/alone/BiggSkyClient.exe" echo x
check "--NO-START with none running" 1 "*no BiggSkyCLI server is running*" env LOCALAPPDATA="$NONE" mono "$C" --NO-START echo x
check "--shutdown with none running" 0 "*no server is running." env LOCALAPPDATA="$NONE" mono "$C" --shutdown
check "--cancel makes the folder (temp folder without LOCALAPPDATA)" 0 "*cancel sent.*cancel" \
    sh -c "env -u LOCALAPPDATA TMPDIR='$T/tmp' mono '$C' --cancel && cat '$T/tmp/BiggSkyCLI/cancel'"

check "--shutdown ends the server" 0 "" mono "$C" --shutdown
check "--status with none running" 1 '{"event":"info","topic":"serve","running":false}' mono "$C" --status

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
