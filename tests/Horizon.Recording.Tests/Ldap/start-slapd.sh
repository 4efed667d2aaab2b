#!/usr/bin/env bash
# Starts the test directory: Debian's slapd on 127.0.0.1:3389 with the tree in directory.ldif
# under ad.schema, in a fresh folder each time. Does nothing when it already answers.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${HORIZON_TEST_LDAP_PORT:-3389}"
if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
work="$(mktemp -d /tmp/horizon-slapd.XXXXXX)"
mkdir "$work/db"
cat > "$work/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include $here/ad.schema
pidfile $work/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "DC=horizon,DC=test"
rootdn "CN=admin,DC=horizon,DC=test"
directory $work/db
access to attrs=userPassword by anonymous auth by * none
access to * by users read by * none
CONF
/usr/sbin/slapadd -q -f "$work/slapd.conf" -l "$here/directory.ldif"
/usr/sbin/slapd -f "$work/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
    sleep 0.1
done
echo "slapd did not start on port $port" >&2
exit 1
