#!/usr/bin/env bash
# Builds the stand-ins that are programs (Mono's mcs and mkbundle, from mono-complete) into stubs/out:
# the native Moonlight stand-in, and the program setups that the backend stand-in serves under /downloads/.
set -e
cd "$(dirname "$0")"
mkdir -p out/downloads
mcs -nologo -out:out/Moonlight.managed.exe Moonlight.cs
mkbundle --simple -o out/Moonlight out/Moonlight.managed.exe \
  --config /etc/mono/config --machine-config /etc/mono/4.5/machine.config >/dev/null
echo "Parsec stand-in: Parsec is opened by its parsec:// URI only" > out/parsecd
mcs -nologo -r:Mono.Posix -out:out/downloads/MoonlightSetup.exe \
  -resource:'out/Moonlight,C:\Program Files\Moonlight Game Streaming\Moonlight.exe' ProgramSetup.cs
mcs -nologo -r:Mono.Posix -out:out/downloads/parsec-windows.exe \
  -resource:'out/parsecd,C:\Program Files\Parsec\parsecd.exe' ProgramSetup.cs
