#!/usr/bin/env bash
# Avvia il programma (come root, sotto Xvfb); gli argomenti passano al programma.
# Prima avvia il server sostituto (stubs/bin/server.exe) su 127.0.0.1:47890 e scrive nelle impostazioni
# del programma gli indirizzi che lo usano per aggiornamenti, ClamAV e strumenti Android.
source "$(dirname "$0")/prepara.sh"
PORTA=47890
mono "$RADICE/stubs/bin/server.exe" $PORTA & SERVER=$!
trap 'kill $SERVER' EXIT
python3 - "http://127.0.0.1:$PORTA/" <<'PY'
import json, os, sys
f = "/usr/share/SeldeZa/impostazioni.json"
os.makedirs(os.path.dirname(f), exist_ok=True)
d = json.load(open(f)) if os.path.exists(f) else {}
d.update(urlAggiornamenti=sys.argv[1], urlClamAV=sys.argv[1] + "clamav/releases/latest",
         urlStrumentiAndroid=sys.argv[1] + "platform-tools-latest-windows.zip")
json.dump(d, open(f, "w"))
PY
xvfb-run -a mono "$RADICE/src/bin/Debug/net48/SeldeZa.exe" "$@"
