#!/usr/bin/env bash
# Starts the stand-in printer's SNMP agent (Debian's snmpd with stubs/snmpd.conf) unless it is running.
set -euo pipefail
cd "$(dirname "$0")"
if [ -f snmpd.pid ] && kill -0 "$(cat snmpd.pid)" 2>/dev/null; then exit 0; fi
# The agent started from another checkout may hold the port already; it serves as well.
MIBS= /usr/sbin/snmpd -C -c "$PWD/snmpd.conf" -p "$PWD/snmpd.pid" -Lf /dev/null || pgrep -x snmpd >/dev/null
