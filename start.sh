#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, builds the page and serves it through fastcgi-mono-server4 and nginx on 127.0.0.1.
set -e
cd "$(dirname "$0")"
root=$(pwd)
missing=$(for p in mono-complete mono-fastcgi-server4 nginx-light mariadb-server fonts-wine; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS pos CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'ejournal'@'localhost' IDENTIFIED BY 'ejournal';
    GRANT ALL ON pos.* TO 'ejournal'@'localhost';"
mariadb pos < schema.sql
mkdir -p "$(sed -n 's/.*key="ExchangeDirectory" value="\([^"]*\)".*/\1/p' src/Web.config)"
dotnet build -nologo -v q
pkill -f "fastcgi-mono-server4.exe /applications=/:$root/src" || true
[ -f /tmp/ejournal-nginx.pid ] && nginx -p "$root" -c nginx.conf -s stop 2>/dev/null && sleep 1 || true
MONO_IOMAP=all setsid nohup fastcgi-mono-server4 /applications=/:"$root"/src /socket=tcp:127.0.0.1:9000 >/tmp/ejournal-fastcgi.log 2>&1 &
nginx -p "$root" -c nginx.conf
echo "Serving http://127.0.0.1:8080/EjournalReport/EjGenInvoiceFile.aspx"
