#!/bin/sh
# Test printer for the engine's print jobs: starts cupsd in the background (when not running) and
# makes a Generic PostScript file queue "BelvaTorTest" writing to /tmp/belvator-print/out.ps, set
# as the default queue. Needs Debian's cups (apt-get install -y cups printer-driver-cups-pdf) and
# root. Idempotent: run it again and it only fills in what is missing.
set -e
PATH="$PATH:/usr/sbin:/sbin"
OUT=/tmp/belvator-print
mkdir -p "$OUT"; chmod 777 "$OUT"
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || {
  sed -i 's/^#\?FileDevice .*/FileDevice Yes/' /etc/cups/cups-files.conf
  grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
  [ -f /run/cups/cupsd.pid ] && kill "$(cat /run/cups/cupsd.pid)" 2>/dev/null && sleep 1 || true
}
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
  /usr/sbin/cupsd
  for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 1; done
fi
lpstat -p BelvaTorTest >/dev/null 2>&1 || lpadmin -p BelvaTorTest -E -v "file:$OUT/out.ps" -m drv:///sample.drv/generic.ppd
lpadmin -d BelvaTorTest
lpstat -d
