#!/usr/bin/env bash
# Starts Debian's OpenSSH sshd on 127.0.0.1:2222 as the SFTP server of the upload, with the local
# user and password that src/IMS_Srv.xml names (FTP_Login, FTP_Pass) and the host key beside this
# script, whose fingerprint is FTP_HostKey there. Needs root; run it again to restart the server.
set -e
dir=/var/lib/ims-sftpd
id imsxport >/dev/null 2>&1 || useradd -m -s /bin/sh imsxport
echo 'imsxport:imsxport' | chpasswd
mkdir -p "$dir" /run/sshd
install -m 600 "$(dirname "$0")/sftpd_host_ed25519" "$dir/host_ed25519"
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
AllowUsers imsxport
Subsystem sftp internal-sftp
CONF
[ -f "$dir/sshd.pid" ] && kill "$(cat "$dir/sshd.pid")" 2>/dev/null && sleep 1
/usr/sbin/sshd -f "$dir/sshd_config"
