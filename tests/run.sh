#!/usr/bin/env bash
# Builds the program, then runs RecreateShortcuts.exe under Mono in a terminal for each case,
# against a fresh folder layout, typing keys when the screen asks for them.
set -u
trap "" PIPE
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
# launched FILE ARGUMENTS ICON: a Launcher link as the program makes it
launched() {
    has "$1" "TargetPath=$install/shared/Launcher.exe" && has "$1" "WorkingDirectory=$install/shared" &&
        has "$1" "IconLocation=$install/$3, 0" && has "$1" "Arguments=$2"
}
portal() {
    has "$1" "TargetPath=$install/SupportPortal.url" && has "$1" "WorkingDirectory=$install" &&
        has "$1" "IconLocation=$install/AkzoNobelSupport.ico" && has "$1" "Arguments="
}
# before A B: the screen shows line A before line B
before() { awk -v a="$1" -v b="$2" 'index($0, a) && !x { x = NR } index($0, b) && !y { y = NR } END { exit !(x && y && x < y) }' <<< "$screen"; }

layout url launcher menu; run y x
check "Y: the Start-menu subfolder holds the portal link and the five Launcher entries" \
    '[ "$(ls "$menu" | wc -l)" -eq 6 ] && portal "$menu/Customer Service Portal.lnk" &&
     launched "$menu/Manage Database.lnk" manage App.ico && launched "$menu/EcoMix.lnk" ecomix EcoMix.ico &&
     launched "$menu/Configuration.lnk" configure App.ico && launched "$menu/Color Manager.lnk" pc App.ico &&
     launched "$menu/Check for Updates.lnk" sync App.ico'
check "Y: the desktop holds the portal link and the two Launcher links" \
    '[ "$(ls "$desktop" | wc -l)" -eq 3 ] && portal "$desktop/Customer Service Portal.lnk" &&
     launched "$desktop/EcoMix.lnk" ecomix EcoMix.ico && launched "$desktop/Color Manager.lnk" pc App.ico'
check "Y: the screen ends with the done message and the exit prompt" \
    '[[ $screen == *"Shortcuts were recreated...."*"Press any key to exit"* ]]'

layout url launcher menu
link "$menu/Docs.lnk" "$install/docs"
link "$desktop/Old.lnk" "$dir/pf/akzonobel/JALTAVAN CR COLOR MANAGER/Shared/"
link "$desktop/Other.lnk" "$dir/elsewhere"
link "$menu/Plain.lnk"
run y x
check "existing links: the portal step deletes links below the install folder, shared ones too" \
    '[ ! -e "$menu/Docs.lnk" ] && [ ! -e "$desktop/Old.lnk" ] && [ -e "$desktop/EcoMix.lnk" ] &&
     before "Deleting $desktop/Old.lnk" "Creating $desktop\\Customer Service Portal.lnk"'
check "existing links: one starting elsewhere and one with no working directory stay" \
    '[ -e "$desktop/Other.lnk" ] && [ -e "$menu/Plain.lnk" ]'

layout menu
link "$desktop/Home.lnk" "$install"
run y x
check "no SupportPortal.url nor Launcher.exe: no links made, one in the install folder stays" \
    '[ "$(files)" = "$desktop/Home.lnk" ] && shows "Shortcuts were recreated...."'

layout url launcher; run y x
check "no Start-menu subfolder: the desktop portal and Launcher links are made, no error" \
    'portal "$desktop/Customer Service Portal.lnk" && launched "$desktop/EcoMix.lnk" ecomix EcoMix.ico &&
     ! shows "**Errors Occurred**" &&
     shows "Shortcuts were recreated...."'

layout; rm -r "$dir/pf"; run x
check "no install folder: error shown, no prompt, nothing created" \
    'shows "**Errors Occurred**" && shows "Cannot find color manager programs folder!!" &&
     ! shows "Press '"'Y'"'" && [ -z "$(files)" ]'

layout url launcher menu
link "$desktop/Old.lnk" "$install/shared"
cp "$desktop/Old.lnk" "$dir/old"
run n
check "a key other than Y: nothing changes and no exit prompt" \
    '[ "$(files)" = "$desktop/Old.lnk" ] && cmp -s "$desktop/Old.lnk" "$dir/old" && ! shows "Press any key to exit"'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
