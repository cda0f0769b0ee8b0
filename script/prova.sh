#!/usr/bin/env bash
# Installa ciò che manca, compila ed esegue i test.
source "$(dirname "$0")/prepara.sh"
xvfb-run -a dotnet test "$RADICE/SeldeZa.slnx" --no-build -nologo
