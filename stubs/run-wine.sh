#!/usr/bin/env bash
# Windows' stand-in: starts Ixvirio here under Wine 8 in Xvfb (screen :99), with Wine's notepad
# standing in for the AI app, and openbox as the window manager: without one, Wine waits two
# seconds for every hidden window. Look at the screen with `import -window root shot.png`.
set -euo pipefail
cd "$(dirname "$0")/.."
which wine Xvfb xdotool openbox import >/dev/null ||
  { apt-get update && apt-get install -y wine64 xvfb xdotool openbox imagemagick; }
# No run asks updates.example: the update check goes to this machine unless told otherwise.
export IXVIRIO_TEST_UPDATES="${IXVIRIO_TEST_UPDATES:-http://127.0.0.1:8765/latest}"
export DISPLAY=:99 WINEPREFIX="$HOME/.wine-ixvirio" WINEARCH=win64 WINEDEBUG=-all WINEDLLOVERRIDES="mshtml=;winedbg.exe=d"
dotnet publish app -c Release -r win-x64 --self-contained -o out/win-x64
[ -e /tmp/.X11-unix/X99 ] || { Xvfb :99 -screen 0 1280x800x24 -nolisten tcp & sleep 2; openbox & }
[ -d "$WINEPREFIX" ] || wineboot -i
wine reg add 'HKCU\Software\Wine\AppDefaults\Ixvirio.exe' /v Version /t REG_SZ /d win81 /f
wine notepad &
IXVIRIO_TEST_WATCH=notepad exec wine out/win-x64/Ixvirio.exe
