#!/bin/sh
# Stand-in for the network printers: starts/stops Debian's snmpd (apt: snmpd snmp) with
# stubs/printer-snmpd-N.conf on udp:127.0.0.N:161 (needs root for port 161).
#   printer-snmpd.sh start N [pagecount]   (restarts; pagecount overrides the page counter)
#   printer-snmpd.sh stop N
# Each printer keeps its config copy, pid, log and persistent state in /tmp/printer-snmpd-N.
set -e
cmd=$1; n=$2; pages=$3
case "$n" in 1|2) ;; *) echo "usage: $0 start|stop 1|2 [pagecount]" >&2; exit 2;; esac
dir=/tmp/printer-snmpd-$n
if [ -f "$dir/snmpd.pid" ]; then
  pid=$(cat "$dir/snmpd.pid"); rm -f "$dir/snmpd.pid"
  if kill "$pid" 2>/dev/null; then while kill -0 "$pid" 2>/dev/null; do sleep 0.05; done; fi
fi
[ "$cmd" = stop ] && exit 0
[ "$cmd" = start ] || { echo "usage: $0 start|stop 1|2 [pagecount]" >&2; exit 2; }
mkdir -p "$dir"
cp "$(dirname "$0")/printer-snmpd-$n.conf" "$dir/snmpd.conf"
[ -z "$pages" ] || sed -i "s/^\(override \.1\.3\.6\.1\.2\.1\.43\.10\.2\.1\.4\.1\.1 counter\) .*/\1 $pages/" "$dir/snmpd.conf"
SNMP_PERSISTENT_DIR=$dir snmpd -Lf "$dir/snmpd.log" -C -I -smux -c "$dir/snmpd.conf" -p "$dir/snmpd.pid" "udp:127.0.0.$n:161"
i=0; while [ ! -s "$dir/snmpd.pid" ] && [ $i -lt 100 ]; do sleep 0.05; i=$((i+1)); done
[ -s "$dir/snmpd.pid" ] || { cat "$dir/snmpd.log" >&2; exit 1; }
