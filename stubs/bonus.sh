#!/bin/bash
# Starts the built bonus player under Mono on Linux: builds the kernel32 and XInput stand-ins,
# lays out bonus/vlc beside the exe from Debian's libvlc, puts the dllmap config beside it and runs
# it with the given arguments. PDZ_BONUS_BIN names another folder holding the built PdzBonus.exe.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
bin="${PDZ_BONUS_BIN:-$stubs/../PdzBonus/bin/Debug/net48}"
lib="$(dirname "$(readlink -f "$(ls /usr/lib/*/libvlc.so.5 | head -n 1)")")"
gcc -shared -fPIC -O2 -o "$bin/libkernel32.so" "$stubs/kernel32.c" -ldl
gcc -shared -fPIC -O2 -o "$bin/libxinput1_4.so" "$stubs/xinput.c"
mkdir -p "$bin/bonus/vlc"
ln -sfn "$lib/libvlc.so.5" "$bin/bonus/vlc/libvlc.dll"
ln -sfn "$lib/libvlccore.so.9" "$bin/bonus/vlc/libvlccore.dll"
ln -sfn "$lib/vlc/plugins" "$bin/bonus/vlc/plugins"
cp "$stubs/PdzBonus.exe.config" "$bin/PdzBonus.exe.config"
exec mono "$bin/PdzBonus.exe" "$@"
