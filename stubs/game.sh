#!/bin/bash
# Stand-in for the port's game (Play/WarioRecomp, Play/WarioRecomp.exe), written into Play/ by the stand-in build.
# Writes UserData/Logs/<yyyyMMdd_HHmmss>/console.log beside itself, with the settings it read from
# UserData/Config.toml ([video], [audio], [paths]) and the intro choice, then exits 0 after GAME_SECONDS (default 1).
here=$(cd "$(dirname "$0")" && pwd)
dir=$here/UserData/Logs/$(date +%Y%m%d_%H%M%S)
mkdir -p "$dir"; log=$dir/console.log
cfg=$here/UserData/Config.toml
{
  echo "[game] stand-in started $(date +'%Y-%m-%d %H:%M:%S') as $(basename "$0") $*"
  echo "[game] intro: $([ -f "$here/short_intro.txt" ] && echo short || echo skippable)"
  if [ -f "$cfg" ]; then
    echo "[game] settings read from UserData/Config.toml:"
    awk '/^[ \t]*\[/{s=($0 ~ /^[ \t]*\[(video|audio|paths)\]/)} s && NF {print "[config] " $0}' "$cfg"
  else echo "[game] no UserData/Config.toml: defaults"; fi
} > "$log"
sleep "${GAME_SECONDS:-1}"
echo "[game] exit" >> "$log"
