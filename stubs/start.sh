#!/usr/bin/env bash
# Starts MinecraftConnectTool here with the stand-ins of stubs/: an Xvfb display (when none is set),
# coturn as the STUN server on loopback, the update server stand-in (python3 -m http.server on
# stubs/update), and settings that point the program at them and at the P2P core stand-in.
# Running it again while the services run starts one more copy of the program.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
run="$here/.run"
mkdir -p "$run"

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x900x24 >"$run/xvfb.log" 2>&1 & sleep 1; }
fi
pgrep -f "turnserver --stun-only" >/dev/null || {
  turnserver --stun-only -L 127.0.0.1 -L 127.0.0.2 --listening-port 3478 --alt-listening-port 3479 \
    --no-cli -n --log-file stdout >"$run/turnserver.log" 2>&1 &
}
pgrep -f "http.server 8765" >/dev/null || {
  python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here/update" >"$run/http.log" 2>&1 &
}

# The settings that point the program at this machine; the user's other settings stay.
python3 - "$here" <<'PY'
import json, os, sys
here = sys.argv[1]
folder = os.path.join(os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"), "MinecraftConnectTool")
path = os.path.join(folder, "settings.json")
os.makedirs(folder, exist_ok=True)
settings = json.load(open(path, encoding="utf-8")) if os.path.exists(path) else {}
settings.update({
    "StunPrimary": "127.0.0.1:3478",
    "StunBackups": ["127.0.0.2:3478", "127.0.0.1:3590"],
    "P2PCorePath": os.path.join(here, "p2p-core"),
    "UpdateAddress": "http://127.0.0.1:8765",
})
json.dump(settings, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY

dotnet build "$root/src/MinecraftConnectTool.csproj" -v q -nologo >"$run/build.log" || { cat "$run/build.log"; exit 1; }
exec dotnet "$root/src/bin/Debug/net10.0/MinecraftConnectTool.dll"
