#!/bin/sh
# Starts the planner's stand-in server (stubs/PlannerServer, written from the client's calls) in the
# background, unless it already answers; then makes Mono trust its certificate and maps the
# planner's host names to 127.0.0.1.
set -u
here=$(cd "$(dirname "$0")" && pwd)
project="$here/PlannerServer"
port=${PLANNER_PORT:-443}
export PLANNER_PORT=$port
export PLANNER_CERT_DIR=${PLANNER_CERT_DIR:-$project/.cert}
url="https://127.0.0.1:$port/"
log=/tmp/planner-server.log

answers() { curl -ks -o /dev/null --max-time 3 "$url"; }

if answers; then echo "Planner stand-in server already answers on $url"; exit 0; fi

dotnet build "$project/PlannerServer.csproj" -nologo -v q -c Debug >/tmp/planner-server-build.log 2>&1 || { cat /tmp/planner-server-build.log; echo "Build failed." >&2; exit 1; }
rm -f "$PLANNER_CERT_DIR/planner.crt"
(cd "$project" && nohup dotnet bin/Debug/net10.0/PlannerServer.dll >"$log" 2>&1 &)

i=0
until answers; do
  i=$((i + 1))
  if [ $i -ge 60 ]; then echo "The stand-in server did not come up; see $log" >&2; exit 1; fi
  sleep 1
done

cert-sync --user "$PLANNER_CERT_DIR/planner.crt" >/dev/null || { echo "cert-sync failed." >&2; exit 1; }
grep -q 'team-planner-updates.example' /etc/hosts || echo '127.0.0.1 team-planner.example team-planner-updates.example' >> /etc/hosts
echo "Planner stand-in server answers on $url (log: $log)"
