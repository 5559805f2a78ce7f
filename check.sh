#!/usr/bin/env bash
# Installs what is missing (Debian's mono-devel, xvfb, xauth, openssl), builds everything and runs the
# tests under Mono and Xvfb with the portal stand-in on this machine. Fails when the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for need in mono:mono-devel cert-sync:mono-devel xvfb-run:xvfb xauth:xauth openssl:openssl; do
  command -v "${need%%:*}" >/dev/null || missing="$missing ${need#*:}"
done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build Tests/Tests.csproj -nologo -v q
dotnet build stubs/portal/Portal.csproj -nologo -v q
export IXDALIX_PORTAL_ADDRESS=127.0.0.1
portal=$(bash stubs/portal/start.sh)
trap 'kill $portal 2>/dev/null || true' EXIT
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
set +e
xvfb-run -a mono "$runner" Tests/bin/Debug/net48/Tests.dll | tee /tmp/tordarex-tests.log
status=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/tordarex-tests.log |
  awk '{print $1-$2-$3-$4 " passed, " $2+$3 " failed"}'
exit "$status"
