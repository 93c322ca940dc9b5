#!/usr/bin/env bash
# Prepares this machine for the service and its tests; run as root, as often as you like.
# Installs sudo, sshd, Jupyter's nbconvert with a python3 kernel and the papermill stand-in,
# starts PostgreSQL 15 and sshd (loopback only), and makes the role, database, schema and tables
# that src/appsettings.json and src/schema.json name.
set -euo pipefail
cd "$(dirname "$0")"

packages="sudo openssh-server jupyter-nbconvert jupyter-core python3-nbclient python3-ipykernel"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
install -m 0755 stubs/papermill /usr/local/bin/papermill

# PostgreSQL: the role and database that appsettings.json holds encrypted.
pg_isready -q || pg_ctlcluster 15 main start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE dalbebex LOGIN PASSWORD ''dalbebex'''
WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dalbebex')\gexec
SELECT 'CREATE DATABASE dalbebex OWNER dalbebex'
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'dalbebex')\gexec
SQL
PGPASSWORD=dalbebex PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -U dalbebex -d dalbebex -f src/database.sql

# sshd on loopback with a password login for the projects that read their outputs over SSH.
id dalbebex >/dev/null 2>&1 || useradd --create-home dalbebex
echo 'dalbebex:dalbebex' | chpasswd
printf 'ListenAddress 127.0.0.1\nPasswordAuthentication yes\n' > /etc/ssh/sshd_config.d/dalbebex.conf
mkdir -p /run/sshd
ssh-keygen -A >/dev/null
(exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null || /usr/sbin/sshd
