#!/usr/bin/env bash
# Starts the kiosk here: builds it and the Firebase stand-in, runs the stand-in on
# 127.0.0.1:${DB_PORT:-9000} (unless it already runs), points HKLM DbUrl at it and runs the kiosk
# under Mono on $DISPLAY (a new Xvfb :5 when none is set).
set -e
cd "$(dirname "$0")"
port=${DB_PORT:-9000}
dotnet build src -nologo -v q
dotnet build stubs/firebase -nologo -v q
curl -sf "http://127.0.0.1:$port/.json" >/dev/null ||
  (mono stubs/firebase/bin/Debug/net48/FirebaseStub.exe "$port" > /tmp/firebase-stub.log 2>&1 &)
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\BrileTra\").SetValue(\"DbUrl\", \"http://127.0.0.1:$port\");"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:5
  (Xvfb :5 -screen 0 1280x800x24 > /dev/null 2>&1 &)
  sleep 1
fi
cd src/bin/Debug/net48
exec mono BrileTra.exe
