#!/bin/bash
# Stand-in for the port's build script (tools/build-wario.sh, and tools/build-wario.ps1 run by the PowerShell
# stand-in). Takes --skip-run --lang en|es [--skip-tools --skip-translate] or -SkipRun -Lang en|es [-SkipTools
# -SkipTranslate]; writes time-stamped lines to build-logs/status.txt over a few seconds, copies the game stand-in
# (tools/game-standin.sh) to Play/ under the names listed in tools/game-names and exits 0.
# Fails (exit 1, last line says why) without game/main.dol or an existing [paths] dvd_root in Play/UserData/Config.toml,
# when tools/fail exists or WARIO_BUILD_FAIL is set. WARIO_BUILD_DELAY = seconds per step (default 0.6).
root=$(cd "$(dirname "$0")/.." && pwd)
status=$root/build-logs/status.txt
mkdir -p "$root/build-logs" && : > "$status"
say() { echo "$(date +'%Y-%m-%d %H:%M:%S ')$*" >> "$status"; echo "$*"; }
fail() { say "FAILED: $*"; exit 1; }
step() { sleep "${WARIO_BUILD_DELAY:-0.6}"; say "$@"; }
lang=es quick=0 run=1
while [ $# -gt 0 ]; do
  case "${1,,}" in
    --skip-run|-skiprun) run=0 ;;
    --skip-tools|-skiptools|--skip-translate|-skiptranslate) quick=1 ;;
    --lang|-lang) lang=$2; shift ;;
    *) fail "unknown switch: $1" ;;
  esac
  shift
done
case $lang in en|es) ;; *) fail "language must be en or es, not '$lang'" ;; esac
say "Build started: $([ $quick = 1 ] && echo "quick mode (reusing tools and translation)" || echo "full mode"), language $lang"
# dvd_root under [paths], TOML basic string (\\ and \" unescaped)
dvd=$(awk '/^[ \t]*\[/{s=($0 ~ /^[ \t]*\[paths\]/)} s && /^[ \t]*dvd_root[ \t]*=/{sub(/^[^=]*=[ \t]*"/,""); sub(/"[ \t]*$/,""); print}' \
  "$root/Play/UserData/Config.toml" 2>/dev/null | sed 's/\\\(.\)/\1/g')
step "Checking the game files"
if [ -f "$root/game/main.dol" ]; then say "Using game/main.dol from the last build"
elif [ -n "$dvd" ] && [ -d "$dvd" ]; then say "Game folder: $dvd"
  mkdir -p "$root/game" && { [ ! -f "$dvd/sys/main.dol" ] || cp "$dvd/sys/main.dol" "$root/game/main.dol"; }
else fail "no game: game/main.dol is missing and no game folder is set (dvd_root in Play/UserData/Config.toml)"; fi
[ -e "$root/tools/fail" ] && fail "told to fail (tools/fail exists)"
[ -n "$WARIO_BUILD_FAIL" ] && fail "told to fail (WARIO_BUILD_FAIL=$WARIO_BUILD_FAIL)"
if [ $quick = 1 ]; then step "Reusing the tools and the translated sources in generated/"
else step "Building the tools"; step "Translating the game code into generated/ ($lang)"; mkdir -p "$root/generated"; fi
step "Compiling into nb-linux/ and nb-win/"; mkdir -p "$root/nb-linux" "$root/nb-win"
step "Linking the game"
mkdir -p "$root/Play/UserData"
names=$(cat "$root/tools/game-names" 2>/dev/null || echo WarioRecomp WarioRecomp.exe)
for n in $names; do
  cp "$root/tools/game-standin.sh" "$root/Play/$n" && chmod +x "$root/Play/$n" || fail "could not write Play/$n"
  say "Wrote Play/$n"
done
step "Build finished"
set -- $names; [ $run = 1 ] && (cd "$root/Play" && "./$1" &)
exit 0
