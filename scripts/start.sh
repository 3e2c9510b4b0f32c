#!/usr/bin/env bash
# Starts IMS_Srv as it runs on a server: the SFTP server (scripts/sftpd.sh), the SQL Server stand-in
# on the port that src/IMS_Srv.xml names (databases in ./data) and the service under mono-service,
# with the event log in ./eventlog. Stop it with: kill $(cat ims.lock)
set -e
cd "$(dirname "$0")/.."
dotnet build -v q
scripts/sftpd.sh
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 data &
sql=$!
MONO_EVENTLOG_TYPE=local:$PWD/eventlog mono-service --no-daemon -l:ims.lock src/bin/Debug/net48/IMS_Srv.exe || true
kill $sql
