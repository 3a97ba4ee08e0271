#!/bin/bash
# Builds the program into build/bin and the stand-ins of stubs/: the Windows library into
# build/stubs and the emulator process beside its bridge tool in stubs/emulator.
set -e
cd "$(dirname "$0")"
dotnet build PcControls.csproj -c Release -o build/bin -nologo -v q
mkdir -p build/stubs
gcc -shared -fPIC -O2 -Wall -o build/stubs/libuser32.so stubs/win32.c -lX11 -lpthread
ln -sf libuser32.so build/stubs/libkernel32.so
ln -sf libuser32.so build/stubs/libwinmm.so
gcc -O2 -Wall -o stubs/emulator/dnplayer stubs/emulator/dnplayer.c
