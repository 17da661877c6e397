#!/usr/bin/env bash
# Builds the program and its stand-ins, lays out the stand-in Windows, Office and payload in
# .standin/, and runs OfficeAIWordSetup.exe under Mono with the arguments given.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/OfficeAIWordSetup.slnx" -nologo -v quiet > "$root/.build.log" || { cat "$root/.build.log"; exit 1; }
"$root/stubs/prepare.sh" "$root/.standin"
export SystemRoot=$root/.standin/Windows
exec mono "$root/bin/OfficeAIWordSetup.exe" "$@"
