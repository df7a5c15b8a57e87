#!/usr/bin/env bash
# Installs from Debian's packages what the builds, tests and runs need and the machine lacks.
# A second run finds everything installed and returns at once.
set -euo pipefail
packages=(fonts-roboto-unhinted xvfb xauth gcc xdg-utils mono-devel libmono-system-windows-forms4.0-cil
  libmono-system-web-extensions4.0-cil libgdiplus)
missing=()
for package in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q "ok installed" || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi
# The native stand-ins that the Windows edition needs under Mono.
bash "$(dirname "$0")/stubs/native/build.sh"
