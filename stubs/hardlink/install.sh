#!/bin/sh
# Stand-in install for kernel32.dll's CreateHardLink under Mono (see hardlink.c): builds
# hardlink.c to ~/.local/lib/libquarivik-hardlink.so and maps the call there in ~/.mono/config,
# which every Mono process of this user reads, so any NorveRia.exe reaches it, also one the setup
# installs. Keeps what else ~/.mono/config holds and adds the map only once.
set -eu
lib="$HOME/.local/lib/libquarivik-hardlink.so" config="$HOME/.mono/config"
mkdir -p "$(dirname "$lib")" "$(dirname "$config")"
gcc -shared -fPIC -O2 -o "$lib" "$(dirname "$0")/hardlink.c"
map="<dllmap dll=\"kernel32.dll\"><dllentry dll=\"$lib\" name=\"CreateHardLink\" target=\"CreateHardLink\"/></dllmap>"
[ -s "$config" ] || printf '<configuration>\n</configuration>\n' > "$config"
grep -qF "$map" "$config" || sed -i "s|</configuration>|  $map\n</configuration>|" "$config"
