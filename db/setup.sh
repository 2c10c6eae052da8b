#!/usr/bin/env bash
# Sets up the Subscription database on this machine (as root): installs MariaDB and its ODBC
# driver where missing, starts the server, and loads db/Subscription.sql into a fresh database.
set -euo pipefail
cd "$(dirname "$0")"
packages="mariadb-server unixodbc odbc-mariadb"
if ! dpkg -s $packages >/dev/null 2>&1; then
    log=$(mktemp)
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $packages; } >"$log" 2>&1 || { cat "$log"; exit 1; }
fi
service mariadb start >/dev/null
mariadb <<SQL
drop database if exists Subscription;
create database Subscription;
create or replace user 'smpptalk'@'localhost' identified by 'smpptalk';
grant all on Subscription.* to 'smpptalk'@'localhost';
SQL
mariadb Subscription < Subscription.sql
