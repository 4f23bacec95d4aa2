#!/usr/bin/env bash
# Startet den Client unter Mono mit den Stand-ins: Server-Stand-in auf 127.0.0.1 (Kopie der
# Beispieldaten mit großen Beispieldateien), ein Loopback-Webdienst als Tunnelziel, der
# WinFsp-Registry-Schlüssel des Installers in Mono's Registry, ein Arbeitsordner mit
# drivers/etc/hosts. Ohne DISPLAY laufen Xvfb und ein Tray-Host (trayer).
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${SYVONIA_RUN:-$ROOT/.run}
PORT=${SYVONIA_PORT:-18443}
URL="http://127.0.0.1:$PORT"

dotnet build "$ROOT/SyvoNia.slnx" -nologo -v q

mkdir -p "$RUN/server" "$RUN/work/drivers/etc" "$RUN/home/Desktop" "$RUN/winfsp" "$RUN/intranet"
cp -rn "$ROOT/stubs/server/data.json" "$ROOT/stubs/server/shares" "$ROOT/stubs/server/icons" "$RUN/server/"
mkdir -p "$RUN/server/shares/Dokumente/Videos"
[ -f "$RUN/server/shares/Dokumente/Videos/Praesentation.mp4" ] ||
  head -c 80M /dev/urandom > "$RUN/server/shares/Dokumente/Videos/Praesentation.mp4"
[ -f "$RUN/work/drivers/etc/hosts" ] || printf '127.0.0.1 localhost\r\n' > "$RUN/work/drivers/etc/hosts"
echo "<h1>Intranet (Tunnelziel)</h1>" > "$RUN/intranet/index.html"

# Nach einem neuen Build den eingebetteten rclone-Stand-in neu auspacken
rm -f "$RUN/data/SyvoNia/rclone.version"

# WinFsp-Stand-in: Schlüssel des Installers mit InstallDir; Run-Schlüssel für den Autostart
export HOME="$RUN/home"
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\WinFsp\").SetValue(\"InstallDir\", \"$RUN/winfsp\");
  Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\").Close();"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet "$ROOT/stubs/server/bin/Debug/net10.0/SyvoNia.StubServer.dll" --urls "$URL" --data "$RUN/server/data.json" &
pids+=($!)
python3 -m http.server 18081 --bind 127.0.0.1 --directory "$RUN/intranet" >/dev/null 2>&1 &
pids+=($!)

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=:77
  sleep 1
fi
if command -v trayer >/dev/null && ! pgrep -x trayer >/dev/null; then
  trayer --edge bottom --align right --widthtype pixel --width 200 --heighttype pixel --height 32 >/dev/null 2>&1 &
  pids+=($!)
fi

echo "Server-Stand-in: $URL   Anmeldung: anna / geheim  (oder ben / passwort)"
echo "Laufwerke erscheinen in $RUN/work als Ordner 'S:\\' und 'P:\\'"
cd "$RUN/work"
RCLONE_BWLIMIT=${RCLONE_BWLIMIT:-4M} XDG_DATA_HOME="$RUN/data" mono "$ROOT/src/bin/Debug/net48/SyvoNia.exe" "$@"
