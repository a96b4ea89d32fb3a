#!/usr/bin/env bash
# Builds the program, then runs RecreateShortcuts.exe under Mono in a terminal for each case,
# against a fresh folder layout, typing keys when the screen asks for them.
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
exe=$PWD/src/bin/Debug/net48/RecreateShortcuts.exe
passed=0 failed=0
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT

# layout [url] [launcher] [menu]: a fresh install folder, Start-menu subfolder and public desktop
layout() {
    dir=$(mktemp -d -p "$tmp")
    install="$dir/pf/AkzoNobel/JaltaVan CR Color Manager"
    menu="$dir/pd/Microsoft/Windows/Start Menu/Color Manager"
    desktop="$dir/pub/Desktop"
    mkdir -p "$install/shared" "$desktop"
    for part; do
        case $part in
            url) touch "$install/SupportPortal.url" ;;
            launcher) touch "$install/shared/Launcher.exe" ;;
            menu) mkdir -p "$menu" ;;
        esac
    done
}

# link FILE [WORKINGDIRECTORY]: an existing link, stored as the stand-in stores it
link() {
    printf 'TargetPath=%s\n' "$dir/elsewhere.exe" > "$1"
    [ $# -lt 2 ] || printf 'WorkingDirectory=%s\n' "$2" >> "$1"
}

# waitfor N: waits until the screen has shown N prompts
waitfor() {
    for _ in $(seq 600); do
        [ "$(grep -o 'Press ' "$dir/screen" | wc -l)" -ge "$1" ] && return
        sleep 0.1
    done
}

# run KEY...: starts the program and types each key once its prompt is on the screen
run() {
    mkfifo "$dir/keys"
    ProgramFiles=$dir/pf ProgramData=$dir/pd PUBLIC=$dir/pub MONO_IOMAP=all TERM=xterm \
        timeout 120 script -qfec "mono '$exe'" /dev/null < "$dir/keys" > "$dir/screen" 2>&1 &
    local pid=$! n=0
    exec 3> "$dir/keys"
    for key; do
        n=$((n + 1)); waitfor $n; sleep 0.2; printf %s "$key" >&3
    done
    wait $pid
    exec 3>&-
    screen=$(tr -d '\r' < "$dir/screen")
}

check() {
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

shows() { grep -qF -- "$1" <<< "$screen"; }
# has FILE NAME=VALUE: the link holds that setting, separators read as /
has() { [ -f "$1" ] && tr '\\' / < "$1" | grep -qxF -- "$2"; }
files() { find "$dir" -name '*.lnk' | sort; }

layout; rm -r "$dir/pf"; run x
check "no install folder: error shown, no prompt, nothing created" \
    'shows "**Errors Occurred**" && shows "Cannot find color manager programs folder!!" &&
     ! shows "Press '"'Y'"'" && [ -z "$(files)" ]'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
