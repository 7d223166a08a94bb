#!/usr/bin/env bash
# Stand-in for the local sharing service (stubs/): starts the sender (out/GarneVik/GarneVik.exe) under
# Wine in the background, then the stand-in (out/SharingService/EvsarixSharingService.exe) under Wine
# in the foreground, reading this terminal. Arguments go to the stand-in (e.g. --expect-token wrong).
# When the stand-in ends (/quit, Ctrl+C) or this script gets SIGINT/SIGTERM, the sender gets SIGINT,
# which Wine turns into Ctrl+C (Console.CancelKeyPress), and is killed if still running after 10 s.
# With piped input the stand-in stays alive after end of input until "/quit" or this script is killed.
# Starts Xvfb unless DISPLAY is set. Copies out/PrivacyOverlay/EvsarixPrivacyOverlay.* beside the sender.
# Env: OUT (default 002_GarneVik/out), SENDER_LOG (default $OUT/sender.log; "-" = this terminal).
set -u
out=${OUT:-$(cd "$(dirname "$0")/.." && pwd)/out}
export WINEPREFIX=${WINEPREFIX:-/root/.wine-gv} WINEDEBUG=${WINEDEBUG:--all}
for f in "$out/GarneVik/GarneVik.exe" "$out/SharingService/EvsarixSharingService.exe"; do
  [ -f "$f" ] || { echo "missing $f (publish first)" >&2; exit 1; }
done
if [ -f "$out/PrivacyOverlay/EvsarixPrivacyOverlay.exe" ]; then
  cp "$out/PrivacyOverlay"/EvsarixPrivacyOverlay.* "$out/GarneVik/"
else
  echo "note: $out/PrivacyOverlay/EvsarixPrivacyOverlay.exe missing; PRIVACY_ON will find no overlay" >&2
fi
xpid= tpid=
if [ -z "${DISPLAY:-}" ]; then
  n=99; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  setsid Xvfb :$n -screen 0 1280x800x24 >/dev/null 2>&1 & xpid=$!  # own session: no Ctrl+C from the terminal
  export DISPLAY=:$n; sleep 1
fi
log=${SENDER_LOG:-$out/sender.log}
if [ "$log" = - ]; then wine "$out/GarneVik/GarneVik.exe" </dev/null &
else wine "$out/GarneVik/GarneVik.exe" </dev/null >"$log" 2>&1 & echo "sender output: $log"; fi
spid=$!
stop() {
  trap - EXIT INT TERM
  kill -0 $tpid 2>/dev/null && kill $tpid
  if kill -0 $spid 2>/dev/null; then
    echo "stopping the sender (Ctrl+C)"; kill -INT $spid
    for _ in $(seq 20); do kill -0 $spid 2>/dev/null || break; sleep 0.5; done
    kill -0 $spid 2>/dev/null && { echo "sender still running; killing it"; kill -KILL $spid; }
  fi
  [ -n "$xpid" ] && kill $xpid 2>/dev/null
  exit 0
}
trap stop EXIT INT TERM
# Started in the background with the terminal as explicit stdin, so "wait" lets traps run at once.
wine "$out/SharingService/EvsarixSharingService.exe" "$@" <&0 &
tpid=$!
wait $tpid
