#!/usr/bin/env bash
# The tests' IMAP server: Debian's dovecot on 127.0.0.1, STARTTLS on port 10143 and SSL on 10993,
# with a self-signed certificate for localhost that this machine is made to trust. Any user name
# logs in with the password "secret", each into an empty mailbox of its own. Run as root.
set -euo pipefail
dir=/tmp/mpoczta-imap
if ! command -v dovecot >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd openssl >/dev/null
fi
[ -f "$dir/run/master.pid" ] && dovecot -c "$dir/dovecot.conf" stop 2>/dev/null && sleep 1
rm -rf "$dir" && mkdir -p "$dir/run" "$dir/home"
chown dovecot:dovecot "$dir/home"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
cp "$dir/cert.pem" /usr/local/share/ca-certificates/mpoczta-imap.crt
update-ca-certificates >/dev/null 2>&1
cat > "$dir/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $dir/run
log_path = $dir/dovecot.log
first_valid_uid = 100
auth_failure_delay = 0
ssl = yes
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
passdb {
  driver = static
  args = password=secret
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$dir/home/%u
}
mail_location = maildir:~/Maildir
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 10993
    ssl = yes
  }
}
CONF
dovecot -c "$dir/dovecot.conf"
