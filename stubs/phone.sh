#!/bin/bash
# Stand-in phone and cable (not part of GalteTix). Usage: stubs/phone.sh HOSTPORT FOLDER
# Makes a cable (socat pseudo-terminal pair): the tools open HOSTPORT, the phone answers on the
# other end, /tmp/NAME.phone (NAME the file name of HOSTPORT: outside /dev, so that
# SerialPort.GetPortNames lists only the host end), and keeps its flash in FOLDER. When the
# phone ends (after a reset) the cable is removed, so the port goes away as when a phone is
# unplugged.
here="$(cd "$(dirname "$0")" && pwd)"
[ -f "$here/libptyline.so" ] || gcc -shared -fPIC -o "$here/libptyline.so" "$here/ptyline.c" -ldl
[ -f "$here/Phone/bin/Debug/net48/Phone.exe" ] || dotnet build -v q "$here/Phone/Phone.csproj" >/dev/null
phoneport="/tmp/$(basename "$1").phone"
socat pty,raw,echo=0,link="$1" pty,raw,echo=0,link="$phoneport" &
cable=$!
for i in $(seq 100); do [ -e "$phoneport" ] && [ -e "$1" ] && break; sleep 0.05; done
LD_PRELOAD="$here/libptyline.so" mono "$here/Phone/bin/Debug/net48/Phone.exe" "$phoneport" "$2" &
phone=$!
trap 'kill $phone $cable 2>/dev/null' TERM INT
wait $phone
status=$?
kill $cable 2>/dev/null
wait $cable 2>/dev/null
exit $status
