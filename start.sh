#!/usr/bin/env bash
# Starts the service on http://127.0.0.1:8080/ (after setup.sh): the Graph API stand-in, the mail
# sink, the S3 stand-in, fastcgi-mono-server4 with the site and the master sign-in stand-in, and
# nginx in front.
# A second run restarts them. Logs, the mail sink's output and the event log go to run/.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN=$ROOT/run
mkdir -p "$RUN/eventlog" "$RUN/s3" "$ROOT/stubs/master/bin" "$ROOT/src/BusinessService/App_Data/resources"
cp "$ROOT"/src/BusinessService/bin/*.dll "$ROOT/stubs/master/bin/"

# a second run ends what the first started, found by its pid file in run/, and nothing else
stop() { [ -f "$RUN/$1.pid" ] && pkill -F "$RUN/$1.pid" -f "$2" 2>/dev/null || true; }
stop fastcgi fastcgi-mono-server4
stop graph stubs/graph/server.py
stop mail aiosmtpd
stop s3 stubs/s3/server.js
stop nginx "$RUN/nginx.conf"
sleep 1
PGVERSION=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$PGVERSION" main start 2>/dev/null || true

export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE=local:$RUN/eventlog
# AWSSDK.S3 reads these: where the amazon settings are set, S3 is the local stand-in
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568 AWS_REGION=us-east-1
nohup python3 "$ROOT/stubs/graph/server.py" 8090 >"$RUN/graph.log" 2>&1 &
echo $! >"$RUN/graph.pid"
nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >"$RUN/mail.log" 2>&1 &
echo $! >"$RUN/mail.pid"
nohup node "$ROOT/stubs/s3/server.js" "$RUN/s3" >"$RUN/s3.log" 2>&1 &
echo $! >"$RUN/s3.pid"
nohup fastcgi-mono-server4 "/applications=/:$ROOT/src/BusinessService,/WebService:$ROOT/stubs/master" \
    /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<NGINX
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $ROOT/src/BusinessService;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
NGINX
nginx -c "$RUN/nginx.conf"

# the application starts on its first request, as under IIS
for i in $(seq 1 60); do
    if curl -sf -o /dev/null "http://127.0.0.1:8080/getActivePlayers.ashx"; then
        echo "service started on http://127.0.0.1:8080/"
        exit 0
    fi
    sleep 2
done
echo "service did not answer; see $RUN/fastcgi.log" >&2
exit 1
