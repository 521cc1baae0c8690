#!/usr/bin/env bash
# Builds the site if needed and starts the SQL Server stand-in (fresh database), fastcgi-mono-server4
# and nginx in the background; their PIDs go to run/pids. ./start.sh stop ends them.
set -e
cd "$(dirname "$0")"
mkdir -p run
if [ -f run/pids ]; then kill $(cat run/pids) 2>/dev/null || true; rm -f run/pids; sleep 1; fi
[ "$1" = stop ] && exit 0
[ -d src/node_modules/angular ] || (cd src && npm install --no-audit --no-fund)
dotnet build src/agilent_test.csproj -nologo -v q
python3 stubs/SqlServer/tds_server.py src/App_Data/schema.sql run/agilent_test.db 14330 > run/sql.log 2>&1 &
echo $! >> run/pids
# the instrument stand-in simulates the instruments that the devices file names
export VISA_INSTRUMENTS=$(grep -o '<address>[^<]*' src/App_Data/devices.xml | sed 's/<address>//' | paste -sd ';')
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 &
echo $! >> run/pids
nginx -p "$PWD/" -c conf/nginx.conf -g 'daemon off;' > run/nginx.log 2>&1 &
echo $! >> run/pids
for i in $(seq 60); do curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break; sleep 1; done
echo "Site: http://127.0.0.1:8080/"
