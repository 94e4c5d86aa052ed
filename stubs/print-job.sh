#!/bin/sh
# Stand-in for a person printing to a Windows printer queue: queues FILE on QUEUE of the stand-in spooler (stubs/winspool.c)
# under ./spool of the current directory (run it where the service runs). The queue must exist: mkdir -p spool/QUEUE.
# usage: stubs/print-job.sh QUEUE FILE [USER] [PAGES] [COLOUR 0|1] [DUPLEX 0|1]
set -e
[ -d "spool/$1" ] && [ -f "$2" ] || { echo "usage: $0 QUEUE FILE [USER] [PAGES] [COLOUR] [DUPLEX] (no queue spool/$1 or no file)" >&2; exit 1; }
mkdir -p spool/PRINTERS
exec 9>spool/PRINTERS/.lock; flock 9
id=$(( $(cat spool/PRINTERS/.lastjob 2>/dev/null || echo 0) + 1 )); echo $id > spool/PRINTERS/.lastjob
n=$(printf %05d $id)
cp "$2" spool/PRINTERS/$n.SPL
printf 'printer=%s\nuser=%s\ndocument=%s\npages=%s\ncolour=%s\nduplex=%s\nstatus=queued\n' \
  "$1" "${3:-$(id -un)}" "$(basename "$2")" "${4:-1}" "${5:-0}" "${6:-0}" > "spool/$1/.$n.tmp"
mv "spool/$1/.$n.tmp" "spool/$1/$n.job"
echo "job $id queued on $1"
