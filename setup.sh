#!/bin/bash
# Installs what the build and the tests need (Debian, as root), starts the CUPS spooler with two
# PDF printers, Kasse and Buero, and builds the library, its tests and the example.
set -e
cd "$(dirname "$0")"
PACKAGES="gcc mono-devel libmono-system-windows-forms4.0-cil xvfb cups cups-client printer-driver-cups-pdf poppler-utils"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACKAGES >/dev/null
fi
lpstat -r | grep -q "is running" || cupsd
for i in $(seq 50); do lpstat -r | grep -q "is running" && break; sleep 0.2; done
for queue in Kasse Buero; do
    lpstat -p $queue >/dev/null 2>&1 || lpadmin -p $queue -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
done
dotnet build -nologo -v q tests/Tests.csproj
dotnet build -nologo -v q example/Example.csproj
