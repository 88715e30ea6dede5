#!/usr/bin/env bash
# Starts the stand-in for the program's own cloud (stubs/CloudStandIn) in the background, on
# PostgreSQL (scripts/postgres.sh), and prints its PID once GET /health answers.
#   scripts/start-cloud.sh          start on http://localhost:5000 (CLOUD_URL names another
#                                   localhost address, e.g. http://localhost:5001)
#   scripts/start-cloud.sh stop     stop the stand-in this script started
# Its log, PID file and data (token key, uploaded backgrounds) are in $TMPDIR/telririx-cloud-standin.
set -euo pipefail
cd "$(dirname "$0")/.."

url="${CLOUD_URL:-http://localhost:5000}"
state="${TMPDIR:-/tmp}/telririx-cloud-standin"
pidfile="$state/standin.pid"
log="$state/standin.log"
mkdir -p "$state"

running_pid() {
    [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null && cat "$pidfile"
}

if [ "${1:-start}" = "stop" ]; then
    if pid="$(running_pid)"; then
        kill "$pid"
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.5
        done
        echo "Stopped the cloud stand-in (PID $pid)."
    else
        echo "The cloud stand-in is not running."
    fi
    rm -f "$pidfile"
    exit 0
fi

if pid="$(running_pid)"; then
    echo "The cloud stand-in is already running (PID $pid); stop it with: $0 stop"
    exit 0
fi

scripts/postgres.sh
# Debian's pocketsphinx: the recogniser behind the stand-in's streaming speech service.
if ! command -v pocketsphinx_continuous >/dev/null 2>&1 || [ ! -d /usr/share/pocketsphinx/model/en-us ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pocketsphinx pocketsphinx-en-us >/dev/null
fi
dotnet build stubs/CloudStandIn/TelriRix.CloudStandIn.csproj -nologo -v quiet -clp:NoSummary
out="stubs/CloudStandIn/bin/Debug/net10.0"

(cd "$out" && exec nohup dotnet TelriRix.CloudStandIn.dll --urls "$url" >"$log" 2>&1) &
pid=$!
echo "$pid" >"$pidfile"

for _ in $(seq 1 60); do
    if curl -sf "$url/health" >/dev/null; then
        echo "The cloud stand-in answers on $url (PID $pid, log $log); stop it with: $0 stop"
        echo "$pid"
        exit 0
    fi
    kill -0 "$pid" 2>/dev/null || break
    sleep 1
done

echo "The cloud stand-in did not start; the end of its log:" >&2
tail -n 30 "$log" >&2
kill "$pid" 2>/dev/null || true
rm -f "$pidfile"
exit 1
