#!/usr/bin/env bash
# Builds and starts msdkApi: the OPPWA gateway stand-in (stubs/OppwaStub), fastcgi-mono-server4 and nginx.
# Ctrl-C stops what it started.
set -e
cd "$(dirname "$0")"
dotnet build src/mSDKApi/mSDKApi.sln -nologo -v q
mkdir -p .run
mono stubs/OppwaStub/bin/Debug/net48/OppwaStub.exe http://127.0.0.1:8089/ & pids=$!
fastcgi-mono-server4 /applications=/:"$PWD/src/mSDKApi/JALNERO.mSDKApi" /socket=tcp:127.0.0.1:9000 & pids="$pids $!"
nginx -p "$PWD/" -c nginx.conf -e .run/nginx-error.log & pids="$pids $!"
trap 'kill $pids 2>/dev/null; exit' INT TERM
echo "msdkApi: http://127.0.0.1:8080/msdkApi/ (checkout/ token_create/ status/ token_payment/ find/ refund/ token_delete/); Ctrl-C stops it"
wait
