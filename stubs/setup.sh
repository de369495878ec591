#!/bin/sh
# Lays out the terminal on this machine, safe to run again: the /Flash Disk folders, the registry
# keys that -checkconfig opens (Mono keeps each key as a lower-case folder) and the ZTApps stand-in.
set -e
cd "$(dirname "$0")"
mkdir -p "/Flash Disk/Logs" "/Flash Disk/Startup" "/Flash Disk/ZTApps/Resources/Fonts"
mkdir -p "$HOME/.mono/registry/CurrentUser/controlpanel/sip"
for key in comm/autoras ident comm/securityproviders/schannel comm/httpd/vroots comm/ftpd comm/telnetd parameters
do
  mkdir -p "/etc/mono/registry/LocalMachine/$key"
done
gcc -O2 -o "/Flash Disk/ZTApps/ZTApps.exe" ZTApps.c
