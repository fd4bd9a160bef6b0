#!/usr/bin/env bash
# Builds setup.exe, then runs it under Mono as its users run it: MONO_IOMAP=all, stubs/ on PATH,
# an Xvfb display and a registry in a temporary folder. Ends with "N passed, N failed".
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/setup.csproj" -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
exe=$root/bin/Release/net48/setup.exe
work=$(mktemp -d)
export PATH=$root/stubs:$PATH MONO_IOMAP=all
Xvfb -displayfd 3 -nolisten tcp 3>"$work/display" >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb; rm -rf "$work"' EXIT
until [ -s "$work/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$work/display")

passed=0 failed=0
check() { # name, then the test command
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}
# fresh <name>: a new scenario folder, the current folder of the runs, and an empty registry
fresh() { cd "$work" && mkdir "$1" && cd "$1" && export MONO_REGISTRY_PATH=$PWD/reg; }
key() { echo "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall/relludiag"; }
value() { grep -A1 "name=\"$1\"" "$(key)/values.xml" | tail -n 1; } # Mono's registry file: the line with the value
run() { mono "$@" >/dev/null 2>&1; }
# box TITLE KEY: waits for a window titled TITLE (regex) and presses KEY
box() { timeout 30 xdotool search --sync --name "$1" >/dev/null && sleep 1 && xdotool key "$2"; }
title='^RelluDiag$'   # Setup.Title, the message boxes' title

quiet_install() {
    fresh quiet; run "$exe" /quiet /dir="$PWD/inst" || return 1
    local f; for f in relludiag.exe README.txt relludiag.ini ecudb data uninstall.exe; do
        [ -e "inst/$f" ] || { echo "missing $f"; return 1; }; done
    iconv -f UTF-16 -t UTF-8 inst/asde.vbs | grep -qF "\"\"\"$PWD/inst/relludiag.exe\"\"\"" &&
    [ "$(value InstallLocation)" = "type=\"string\">$PWD/inst/</value>" ] && value UninstallString | grep -q 'uninstall.exe&quot; /uninstall<' &&
    grep -q "^Extracted $(find "$root/stubs/payload" -type f | wc -l) files" inst/setup.log &&
    grep -q "No CLIP probe driver package found" inst/setup.log && ! grep -q ERROR inst/setup.log
}
check "quiet install" quiet_install

upgrade() {
    echo changed >> inst/relludiag.ini; touch inst/ecudb/extra RelluDiag.lnk
    run "$exe" /q /nodesktop && grep -q changed inst/relludiag.ini && [ ! -e inst/ecudb/extra ] &&
    [ -e inst/ecudb/placeholder.txt ] && [ ! -e RelluDiag.lnk ] && ! grep -q ERROR inst/setup.log
}
check "upgrade into the registered folder" upgrade

running() {
    cp /bin/sleep inst/relludiag.exe && chmod +x inst/relludiag.exe
    inst/relludiag.exe 60 & local pid=$!
    run "$exe" /quiet; local rc=$?
    kill $pid
    [ $rc = 67 ] && grep -q "ERROR: System.Exception: relludiag.exe is running" inst/setup.log
}
check "installed exe running: quiet run fails" running

driver() {
    fresh driver; mkdir INF
    printf 'Provider = jcae.cat\nCatalogFile=other.cat\n' > INF/oem1.inf
    run "$exe" /quiet /dir="$PWD/inst" && grep -q "No CLIP probe driver package found" inst/setup.log || return 1
    printf '[Version]\r\nCatalogFile = "JCAE.CAT"\r\n' > INF/oem1.inf
    run "$exe" /quiet /dir="$PWD/inst" && grep -q "^Probe driver package found" inst/setup.log
}
check "driver check" driver

gui_install() {
    fresh gui
    run "$exe" /dir="$PWD/inst" & local pid=$!
    box ' setup$' Return && box "$title" Return || kill $pid
    wait $pid && [ -e inst/relludiag.exe ] && ! grep -q ERROR inst/setup.log
}
check "GUI install" gui_install

gui_bad_folder() {
    fresh badfolder
    run "$exe" /dir="$PWD/inst" & local pid=$!
    box ' setup$' ctrl+a && xdotool key BackSpace Return && box "$title" Return || kill $pid
    wait $pid; [ $? = 66 ] && [ ! -e inst ]
}
check "GUI install refuses an empty folder" gui_bad_folder

quiet_uninstall() {
    fresh uninstall; run "$exe" /quiet /dir="$PWD/inst" && mkdir inst/saved || return 1
    run inst/uninstall.exe /uninstall /quiet || return 1
    local f; for f in relludiag.exe asde.vbs README.txt setup.log ecudb data; do
        [ ! -e "inst/$f" ] || { echo "left $f"; return 1; }; done
    [ ! -e "$(key)" ] && [ -e inst/relludiag.ini ] && [ -e inst/saved ] || return 1
    sleep 5; [ ! -e inst/uninstall.exe ] && [ -d inst ] || return 1
    mkdir -p dl/data && touch dl/README.txt && cp "$exe" dl/   # a download folder, the key gone
    run dl/setup.exe /uninstall /quiet; [ $? = 67 ] && [ -e dl/README.txt ] && [ -e dl/data ] || return 1
    run "$exe" /quiet /dir="$PWD/inst2" && rm inst2/relludiag.ini && run inst2/uninstall.exe /uninstall /quiet &&
    sleep 5 && [ ! -e inst2 ]
}
check "quiet uninstall" quiet_uninstall

gui_uninstall_cancel() {
    fresh cancel; run "$exe" /quiet /dir="$PWD/inst" || return 1
    run inst/uninstall.exe /uninstall & local pid=$!
    box "$title" Escape || kill $pid
    wait $pid; [ $? = 66 ] && [ -e inst/relludiag.exe ] && [ -e inst/ecudb ] && [ -e "$(key)" ]
}
check "GUI uninstall cancelled" gui_uninstall_cancel

echo "$passed passed, $failed failed"
[ $failed = 0 ]
