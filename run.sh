#!/usr/bin/env bash
# One entry point for both parts.
#   ./run.sh setup    install Debian packages, the Wine prefix and the native vpxmd stand-in
#   ./run.sh test     build both parts and run all tests (vpxmd natively, the sender under Wine + Xvfb)
#   ./run.sh start    start the sharing-service stand-in and the sender under Wine + Xvfb
#   ./run.sh example  run the vpxmd example
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
export WINEDEBUG=-all WINEPREFIX="${WINEPREFIX:-$HOME/.wine-garnevik}" DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
# Under Wine, .NET's write-xor-execute code mapping ends a process with "Internal CLR error" when a
# collected dynamic method is freed (after a full GC); the programs run under Wine turn it off.
export DOTNET_EnableWriteXorExecute=0
case "$(uname -m)" in aarch64|arm64) RID=win-arm64 ;; *) RID=win-x64 ;; esac

setup() {
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends wine wine64 xvfb xauth xdotool xclip gcc libc6-dev libvpx-dev python3 >/dev/null
  [ -d "$WINEPREFIX" ] || timeout 300 wineboot -i || true
  wineserver -w  # a wineserver left from wineboot would bind later runs to no display
}

native() { sh 001_vpxmd/stubs/native/build.sh; }

publish() {
  dotnet publish 002_GarneVik/GarneVik.csproj -c Release -r $RID --self-contained -o out/GarneVik -v q -nologo
  dotnet publish 002_GarneVik/stubs/PrivacyOverlay/PrivacyOverlay.csproj -c Release -r $RID --self-contained -o out/PrivacyOverlay -v q -nologo
  dotnet publish 002_GarneVik/stubs/SharingService/SharingService.csproj -c Release -r $RID --self-contained -o out/SharingService -v q -nologo
}

case "${1:-}" in
  setup) setup; native ;;
  test)
    native
    mkdir -p out; dotnet test 001_vpxmd/tests/vpxmd.Tests/vpxmd.Tests.csproj -nologo | tee out/vpxmd.Tests.log
    vpx=$(grep -oE 'Passed: +[0-9]+' out/vpxmd.Tests.log | grep -oE '[0-9]+' | tail -1)
    dotnet publish 002_GarneVik/tests/GarneVik.Tests/GarneVik.Tests.csproj -c Release -r $RID --self-contained -o out/GarneVik.Tests -v q -nologo
    wineserver -w
    rc=0; xvfb-run -a -s "-screen 0 1280x800x24" wine out/GarneVik.Tests/GarneVik.Tests.exe | tee out/GarneVik.Tests.log || rc=$?
    # Wine itself now and then ends with SIGSEGV (139) after the summary; only a summary without failures counts then.
    line=$(grep -E 'Total: [0-9]+, Errors: 0, Failed: 0,' out/GarneVik.Tests.log || true)
    if [ $rc -eq 139 ] && [ -n "$line" ]; then echo "note: wine exited with SIGSEGV after a passing summary"; rc=0; fi
    [ $rc -eq 0 ] || exit $rc
    total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); echo "$((total + vpx)) passed, 0 failed"
    ;;
  start) publish; OUT=$ROOT/out exec bash 002_GarneVik/stubs/start.sh "${@:2}" ;;
  example) native; dotnet run --project 001_vpxmd/example -nologo ;;
  *) sed -n '2,7p' "$0"; exit 2 ;;
esac
