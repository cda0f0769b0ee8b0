# Da usare con "source": installa ciò che manca, compila e prepara l'ambiente con i sostituti di Windows (stubs/).
set -e
RADICE="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
mancano=""
command -v mono >/dev/null || mancano="$mancano mono-complete"
command -v xvfb-run >/dev/null || mancano="$mancano xvfb"
command -v chromium >/dev/null || mancano="$mancano chromium"
if [ -n "$mancano" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $mancano >/dev/null; fi
[ -x "$RADICE/.tools/pwsh" ] || dotnet tool install --tool-path "$RADICE/.tools" PowerShell --version 7.6.10 >/dev/null
dotnet build "$RADICE/SeldeZa.slnx" -nologo -v q
export MONO_IOMAP=all
export PATH="$RADICE/stubs/path:$RADICE/stubs/bin:$PATH"
export ProgramW6432="$RADICE/stubs/bin"
