#!/usr/bin/env bash
# Start command for this machine: builds when needed, installs PowerShell, starts the portal
# stand-in (stubs/Portal) on 127.0.0.1:PORT and the helper paired with it. The portal keeps the
# terminal: each line typed is a job, and each result is printed.
# Usage: stubs/start.sh [PORT] [GITHUB folder for the plugin downloads]
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
port="${1:-18618}"
github="$(cd "${2:-$repo/tests/data/github}" && pwd)"
cd "$repo"
if [ ! -f "src/bin/Debug/net48/VelteVan Helper.exe" ] || [ ! -f stubs/Portal/bin/Debug/net48/Portal.exe ]; then dotnet build -v q >&2; fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >&2
run="${TMPDIR:-/tmp}/veltevan-run/$port"
mkdir -p "$run/data" "$run/home" "$run/project" "$run/WindowsPowerShell/v1.0"
[ -f "$run/settings.json" ] || printf '{"project_folder":"%s","cap":"Follow"}' "$run/project" > "$run/settings.json"
# Mono starts ShellTool.PowerShellPath, a relative name, from the helper's folder when both
# spellings of the name exist (../shared/NOTES.md).
ln -sf "$repo/.tools/pwsh" "$run/WindowsPowerShell\\v1.0\\powershell.exe"
ln -sf "$repo/.tools/pwsh" "$run/WindowsPowerShell/v1.0/powershell.exe"
# NO_COLOR=1: PowerShell 7 then prints plain text, as Windows PowerShell does.
code="$(head -c 24 /dev/urandom | od -An -tx1 | tr -d ' \n')"
export VELTEVAN_DATA_DIR="$run/data" VELTEVAN_HOME_DIR="$run/home" VELTEVAN_TEST_SETTINGS="$run/settings.json" \
  VELTEVAN_GITHUB_RAW="http://127.0.0.1:$port/raw" VELTEVAN_GITHUB_CODELOAD="http://127.0.0.1:$port/codeload" \
  VELTEVAN_TEST_GIT_BASH=/bin/bash NO_COLOR=1
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
(
  cd "$run"
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
  echo "$code" | exec "${display[@]}" mono "$repo/src/bin/Debug/net48/VelteVan Helper.exe" --pair-local "$port"
) &
# Only the mono process: xvfb-run, whose line names the helper too, then closes its display.
trap 'pkill -f "^mono .*VelteVan Helper.exe --pair-local $port\$" || true' EXIT
mono stubs/Portal/bin/Debug/net48/Portal.exe "$port" "$code" "$github"
