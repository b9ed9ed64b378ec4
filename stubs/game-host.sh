#!/usr/bin/env bash
# Makes this machine game.example's host: hosts entry, a certificate that the download service stand-in uses and
# Mono trusts, the stand-ins built, Edge's in place, and the service started with Elderen-Setup-1.0.1.exe. As root.
set -e
cd "$(dirname "$0")"
grep -q ' game.example$' /etc/hosts || echo '127.0.0.1 game.example' >> /etc/hosts
c=~/.config/.mono/httplistener
if [ ! -f $c/443.pvk ]; then
  mkdir -p $c
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=game.example -addext subjectAltName=DNS:game.example -keyout $c/key.pem -out $c/cert.pem
  openssl x509 -in $c/cert.pem -outform DER -out $c/443.cer
  openssl rsa -in $c/key.pem -outform PVK -pvk-none -out $c/443.pvk
  cert-sync --user $c/cert.pem
fi
dotnet build ../src
w=/srv/game.example/download/windows
mkdir -p $w bin
mcs -out:$w/Elderen-Setup-1.0.1.exe Setup.cs
cp ../src/bin/Debug/net48/ElderenLauncher.exe bin/
mcs -out:bin/GameServer.exe -r:bin/ElderenLauncher.exe -r:System.Web.Extensions GameServer.cs
install -D msedge.exe "${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/Edge/Application/msedge.exe"
pkill -f GameServer.exe || true
nohup mono bin/GameServer.exe /srv/game.example release-key.xml > /tmp/game.example.log 2>&1 &
sleep 1
