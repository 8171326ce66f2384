#!/usr/bin/env bash
# Hard restart of the fiscal service off Windows (commons/restart {"hard": true}, or after an update):
# the service starts this script from its program folder, so the service is the parent process. It
# is stopped, and once it has exited it is started again from this folder.
cd "$(dirname "$0")"
pid=$PPID
kill "$pid"
while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
exec dotnet FiscalService.dll
