#!/bin/bash
# Lays out a stand-in for the port folder the launchers live in:
#   make-port.sh [--built] [--fail] [--launcher-a A_BUILD_DIR] [--launcher-b B_EXE_DIR] [--ps PS_DIR] DIR
# DIR gets tools/build-wario.sh and .ps1 (the stand-in build), tools/game-standin.sh + tools/game-names (what the
# build writes into Play/), version.json (1.2.0), Play/UserData/. --built adds what a previous build leaves: the game
# stand-in in Play/, game/main.dol (a few bytes of ours, not the game's file), generated/, nb-linux/, nb-win/.
# --fail makes tools/fail (the build then fails). --launcher-a copies A's build output into DIR/launcher/;
# --launcher-b copies B's files into DIR itself and puts the PowerShell stand-in there (start B from DIR) and in DIR/Play
# (where B starts itself again after a self-update); --ps puts
# it into PS_DIR. Mono 6.8 (no MONO_IOMAP) starts the relative WindowsPowerShell\v1.0\powershell.exe only when the
# current directory holds a file of that very name (backslashes in it) AND WindowsPowerShell/v1.0/powershell.exe,
# which is the one it runs: both are written.
# DIR must be new, empty, or a stand-in port made before (then it is emptied).
set -e
stubs=$(cd "$(dirname "$0")" && pwd); repo=$(dirname "$stubs")
built=0 fail=0 a= b= ps= dir=
while [ $# -gt 0 ]; do
  case $1 in
    --built) built=1 ;; --fail) fail=1 ;;
    --launcher-a) a=$2; shift ;; --launcher-b) b=$2; shift ;; --ps) ps=$2; shift ;;
    -*) echo "unknown option $1" >&2; exit 2 ;;
    *) dir=$1 ;;
  esac; shift
done
[ -n "$dir" ] || { sed -n '3p' "$0" | sed 's/^# *//' >&2; exit 2; }
if [ -e "$dir" ] && [ -n "$(ls -A "$dir")" ]; then
  [ -f "$dir/tools/game-standin.sh" ] || { echo "$dir is not empty and not a stand-in port" >&2; exit 2; }
  rm -rf "$dir"
fi
mkdir -p "$dir/tools" "$dir/Play/UserData"; dir=$(cd "$dir" && pwd)
cp "$stubs/build-wario.sh" "$dir/tools/build-wario.sh"; cp "$stubs/build-wario.sh" "$dir/tools/build-wario.ps1"
cp "$stubs/game.sh" "$dir/tools/game-standin.sh"; chmod +x "$dir"/tools/*
# The game exe names of A (Platform.GameExeName) and B (MainForm.GameExe), read from the sources.
names=$( { grep -h 'GameExeName *=>' "$repo/src/Core/Platform.cs"; grep -h 'string GameExe ' "$repo/src/MainForm.cs"; } 2>/dev/null \
  | grep -o '"[^"]*"' | tr -d '"' | sort -u | tr '\n' ' ')
echo "${names:-WarioRecomp WarioRecomp.exe}" > "$dir/tools/game-names"
cat > "$dir/version.json" <<'J'
{
  "version": "1.2.0",
  "launcher": "1.0.0",
  "quick_from": "1.0.0",
  "notes_en": "Stand-in port 1.2.0.",
  "notes_es": "Port de prueba 1.2.0."
}
J
[ $fail = 1 ] && touch "$dir/tools/fail"
if [ $built = 1 ]; then
  for n in $(cat "$dir/tools/game-names"); do cp "$stubs/game.sh" "$dir/Play/$n"; chmod +x "$dir/Play/$n"; done
  mkdir -p "$dir/game" "$dir/generated" "$dir/nb-linux" "$dir/nb-win"
  echo "Stand-in build copy of main.dol written by stubs/make-port.sh: not the game's main.dol." > "$dir/game/main.dol"
fi
if [ -n "$a" ]; then mkdir -p "$dir/launcher"; cp -a "$a/." "$dir/launcher/"; fi
[ -n "$b" ] && cp -a "$b/." "$dir/"
for d in ${b:+"$dir" "$dir/Play"} ${ps:+"$ps"}; do
  mkdir -p "$d" && cp -r "$stubs/ps/WindowsPowerShell" "$d/"
  cp "$stubs/ps/WindowsPowerShell/v1.0/powershell.exe" "$d/WindowsPowerShell\\v1.0\\powershell.exe"
done
echo "stand-in port: $dir"
