#!/usr/bin/env bash
# Stand-in for the Windows and Office that the setup program runs on. Lays out, in the folder given:
#   Windows/   reg.exe and RegAsm.exe (64- and 32-bit) where %SystemRoot% has them;
#   Office/    WINWORD.EXE and EXCEL.EXE, registered under App Paths in the current user's registry;
#   payload/   the add-ins' payload as the installer ships it, with blank CEF runtime files.
# It needs the build in bin/ and Mono; HOME and MONO_REGISTRY_PATH choose the registry it writes.
set -euo pipefail
bin=$(cd "$(dirname "$0")/../bin" && pwd)
dir=$(mkdir -p "$1" && cd "$1" && pwd)
net=$dir/Windows/Microsoft.NET
mkdir -p "$dir/Windows/System32" "$net/Framework64/v4.0.30319" "$net/Framework/v4.0.30319" "$dir/Office"
cp "$bin/reg.exe" "$dir/Windows/System32/reg.exe"
cp "$bin/RegAsm.exe" "$net/Framework64/v4.0.30319/RegAsm.exe"
cp "$bin/RegAsm.exe" "$net/Framework/v4.0.30319/RegAsm.exe"
for exe in WINWORD EXCEL; do
  cp "$bin/Office.exe" "$dir/Office/$exe.EXE"
  printf '[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\%s.EXE]\n@="%s"\n\n' \
    "$exe" "$dir/Office/$exe.EXE"
done | { echo 'Windows Registry Editor Version 5.00'; echo; cat; } > "$dir/office.reg"
mono "$dir/Windows/System32/reg.exe" import "$dir/office.reg" > /dev/null
for arch in x64 x86; do
  mkdir -p "$dir/payload/cef/$arch"
  touch "$dir/payload/cef/$arch/libcef.dll" "$dir/payload/cef/$arch/chrome_elf.dll" "$dir/payload/cef/$arch/icudtl.dat"
done
cp "$bin/HyWordAI.dll" "$bin/HyExcelAI.dll" "$dir/payload/"
