#!/usr/bin/env bash
# Starts the local mail servers the Mail plugin talks to, on 127.0.0.1 only and without TLS
# (the account's security "None"): dovecot (IMAP 143, users from a password file, LMTP for postfix)
# and postfix (SMTP 25 and submission 587, SASL through dovecot, mail for prilenix.test delivered
# into dovecot's mailboxes over LMTP). Installs Debian's dovecot-imapd, dovecot-lmtpd and postfix
# when missing. Safe to run again: it rewrites the configuration and starts what is not running.
# Users (address = login): anna@prilenix.test / Anna-12345, bob@prilenix.test / Bob-12345.
# Logs: /var/log/prilenix-dovecot.log, /var/log/prilenix-postfix.log.
set -euo pipefail
DOMAIN=prilenix.test
MAILDIR=/var/mail/prilenix
CONF=/etc/dovecot/prilenix.conf

if [ ! -x /usr/sbin/dovecot ] || [ ! -x /usr/lib/dovecot/lmtp ] || [ ! -x /usr/lib/dovecot/imap ] || [ ! -x /usr/sbin/postfix ]; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string localhost" | debconf-set-selections
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix >/dev/null
fi

# --- dovecot: its own configuration file, so the packaged conf.d (PAM users, TLS) stays out ---
mkdir -p "$MAILDIR" && chown mail:mail "$MAILDIR"
uid=$(id -u mail) gid=$(id -g mail)
: >/etc/dovecot/prilenix.passwd.new
for user in anna:Anna-12345 bob:Bob-12345; do
  echo "${user%%:*}@$DOMAIN:{PLAIN}${user#*:}:$uid:$gid::$MAILDIR/$DOMAIN/${user%%:*}::" >>/etc/dovecot/prilenix.passwd.new
done
mv /etc/dovecot/prilenix.passwd.new /etc/dovecot/prilenix.passwd
chown root:dovecot /etc/dovecot/prilenix.passwd && chmod 640 /etc/dovecot/prilenix.passwd
cat >"$CONF" <<EOF
protocols = imap lmtp
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
log_path = /var/log/prilenix-dovecot.log
mail_location = maildir:~/Maildir
first_valid_uid = $uid
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%Lu /etc/dovecot/prilenix.passwd
}
userdb {
  driver = passwd-file
  args = username_format=%Lu /etc/dovecot/prilenix.passwd
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 143
  }
  inet_listener imaps {
    port = 0
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    user = postfix
    group = postfix
    mode = 0600
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    user = postfix
    group = postfix
    mode = 0660
  }
}
protocol lmtp {
  postmaster_address = postmaster@$DOMAIN
}
EOF
mkdir -p /var/spool/postfix/private

# --- postfix ---
postconf -e \
  "compatibility_level = 3.6" \
  "myhostname = mail.$DOMAIN" \
  "mydestination = localhost" \
  "inet_interfaces = 127.0.0.1" \
  "inet_protocols = ipv4" \
  "mynetworks = 127.0.0.0/8" \
  "virtual_mailbox_domains = $DOMAIN" \
  "virtual_transport = lmtp:unix:private/dovecot-lmtp" \
  "smtpd_tls_security_level = none" \
  "smtp_tls_security_level = none" \
  "smtpd_tls_auth_only = no" \
  "smtpd_sasl_type = dovecot" \
  "smtpd_sasl_path = private/auth" \
  "smtpd_sasl_auth_enable = yes" \
  "smtpd_relay_restrictions = permit_mynetworks permit_sasl_authenticated defer_unauth_destination" \
  "maillog_file = /var/log/prilenix-postfix.log"
postconf -M "submission/inet=submission inet n - y - - smtpd"
postconf -P "submission/inet/syslog_name=postfix/submission" "submission/inet/smtpd_sasl_auth_enable=yes"
postconf -M "postlog/unix-dgram=postlog unix-dgram n - n - 1 postlogd"
# The chrooted smtpd resolves through copies of these files.
mkdir -p /var/spool/postfix/etc
for f in /etc/hosts /etc/resolv.conf /etc/services /etc/nsswitch.conf; do [ -f "$f" ] && cp -f "$f" /var/spool/postfix/etc/; done

# --- start, or reload what runs already (the daemons get no descriptor of the caller's) ---
if ! doveadm -c "$CONF" reload </dev/null >/dev/null 2>&1; then dovecot -c "$CONF" </dev/null >/dev/null 2>&1; fi
if postfix status </dev/null >/dev/null 2>&1; then postfix reload </dev/null >/dev/null 2>&1; else postfix start </dev/null >/dev/null 2>&1; fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for port in 143 25 587; do
  for _ in $(seq 50); do listening "$port" && break; sleep 0.2; done
  listening "$port" || { echo "mail: nothing answers on 127.0.0.1:$port" >&2; exit 1; }
done
echo "mail: dovecot IMAP 127.0.0.1:143, postfix SMTP 127.0.0.1:25/587 (users anna@, bob@$DOMAIN)"
