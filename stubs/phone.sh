#!/bin/bash
# Stand-in phone and cable (not part of GalteTix). Usage: stubs/phone.sh HOSTPORT FOLDER
# Makes a cable (socat pseudo-terminal pair) and starts the phone on its phone end,
# /tmp/NAME.phone (NAME the file name of HOSTPORT: outside /dev, so that
# SerialPort.GetPortNames lists only the host end). As a USB port appears only once its phone
# is up, HOSTPORT is made once the phone has opened its end. The phone keeps its flash in
# FOLDER. When the phone ends (after a reset) HOSTPORT is removed, so the port goes away as
# when a phone is unplugged.
here="$(cd "$(dirname "$0")" && pwd)"
[ -f "$here/libptyline.so" ] || gcc -shared -fPIC -o "$here/libptyline.so" "$here/ptyline.c" -ldl
[ -f "$here/Phone/bin/Debug/net48/Phone.exe" ] || dotnet build -v q "$here/Phone/Phone.csproj" >/dev/null
name="/tmp/$(basename "$1")"
rm -f "$1"
socat pty,raw,echo=0,link="$name.host" pty,raw,echo=0,link="$name.phone" &
cable=$!
for i in $(seq 100); do [ -e "$name.phone" ] && [ -e "$name.host" ] && break; sleep 0.05; done
LD_PRELOAD="$here/libptyline.so" mono "$here/Phone/bin/Debug/net48/Phone.exe" "$name.phone" "$2" &
phone=$!
trap 'kill $phone $cable 2>/dev/null; rm -f "$1"' TERM INT
phoneend="$(readlink "$name.phone")"
for i in $(seq 600); do
    readlink /proc/$phone/fd/* 2>/dev/null | grep -qx "$phoneend" && break
    kill -0 $phone 2>/dev/null || break
    sleep 0.05
done
ln -s "$(readlink "$name.host")" "$1"
wait $phone
status=$?
rm -f "$1"
kill $cable 2>/dev/null
wait $cable 2>/dev/null
exit $status
