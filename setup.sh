#!/bin/bash
# Installs what the build and the tests need (Debian, as root) and builds the library, its tests and the example.
set -e
cd "$(dirname "$0")"
PACKAGES="gcc mono-devel libmono-system-windows-forms4.0-cil xvfb"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACKAGES >/dev/null
fi
dotnet build -nologo -v q tests/Tests.csproj
dotnet build -nologo -v q example/Example.csproj
