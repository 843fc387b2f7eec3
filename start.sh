#!/usr/bin/env bash
# Builds and starts the page on 127.0.0.1: the SQL Server stand-in (stubs/sqlserver) on port
# 14330, an SMTP server on 2525 that keeps each mail in $RUN_DIR/mail, mono-fastcgi-server4 on
# 9000 and nginx on 8080. Logs go to $RUN_DIR (a new temporary folder unless it is set).
# SKIP_BUILD=1 starts what is built already. It runs until it is stopped.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-$(mktemp -d)}
mkdir -p "$run"
if [ -z "${SKIP_BUILD:-}" ]; then
    dotnet build "$root/stubs/sqlserver" -nologo -v q
    dotnet build "$root/src" -nologo -v q
fi
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
mono "$root/stubs/sqlserver/bin/sqlserver.exe" 14330 > "$run/sqlserver.log" 2>&1 &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" > "$run/smtp.log" 2>&1 &
fastcgi-mono-server4 --applications=/:"$root/src" --socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
nginx -p "$run" -c "$root/nginx.conf" -e stderr > "$run/nginx.log" 2>&1 &
echo "i_patch_master: http://127.0.0.1:8080/i_patch_master.aspx (logs in $run)"
wait
