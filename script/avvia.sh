#!/usr/bin/env bash
# Avvia il programma (come root, sotto Xvfb); gli argomenti passano al programma.
source "$(dirname "$0")/prepara.sh"
exec xvfb-run -a mono "$RADICE/src/bin/Debug/net48/SeldeZa.exe" "$@"
