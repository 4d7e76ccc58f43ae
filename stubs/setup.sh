#!/usr/bin/env bash
# NORRORIO VPN stub setup — for runs and tests on this machine only (hosts.md §1, §4).
#
# Run as root. Commands:
#   setup.sh [install]   create (once) a local test CA and a server certificate for every stub host
#                        name plus IP 1.1.1.1 and 127.0.0.1; trust the CA system-wide
#                        (update-ca-certificates) and for Mono (cert-sync); map the host names to
#                        127.0.0.1 in /etc/hosts. Idempotent.
#   setup.sh start [server.py options]
#                        install if needed, then start stubs/server.py in the background
#                        (pid file and log under $STUB_HOME/run) and wait until it answers.
#   setup.sh stop        stop the server started by "start" (by its pid file only).
#   setup.sh restart [server.py options]
#   setup.sh status      print whether it runs, and the certificate's names.
#   setup.sh uninstall   stop, remove the /etc/hosts block and the CA from the system store
#                        (the CA files in $STUB_HOME/cert stay; Mono's copy is removed too).
#
# Environment: STUB_HOME (default /var/lib/norrorio-stub; holds cert/, state/, run/ — outside git),
# STUB_PORT (443), STUB_HOST (127.0.0.1), STUB_HOSTS_IP (127.0.0.1), STUB_RELEASE_DIR,
# STUB_STATE_DIR (default $STUB_HOME/state; set to "" for memory only), STUB_PYTHON.
set -euo pipefail

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
STUB_HOME=${STUB_HOME:-/var/lib/norrorio-stub}
CERT_DIR=${STUB_CERT_DIR:-$STUB_HOME/cert}
RUN_DIR=$STUB_HOME/run
STATE_DIR=${STUB_STATE_DIR-$STUB_HOME/state}
PID_FILE=$RUN_DIR/server.pid
LOG_FILE=$RUN_DIR/server.log
PORT=${STUB_PORT:-443}
BIND=${STUB_HOST:-127.0.0.1}
HOSTS_IP=${STUB_HOSTS_IP:-127.0.0.1}
CA_FILE=/usr/local/share/ca-certificates/norrorio-stub-ca.crt
BEGIN_MARK="# BEGIN norrorio-stub (stubs/setup.sh; local test stand-ins)"
END_MARK="# END norrorio-stub"

# Every name in hosts.md §4 "Names for /etc/hosts and the certificate", including the optional
# norrorio.tech pair used by the VpnAccount.cs copy.
NAMES=(
  service.example cabinet.service.example updates.example downloads.example vpn-service.example
  cabinet.example www.cloudflare.com www.gstatic.com speed.cloudflare.com antizapret.prostovpn.org
  chatgpt.com claude.ai norrorio.tech cabinet.norrorio.tech
)
IPS=(1.1.1.1 127.0.0.1)

say() { printf '[norrorio-stub] %s\n' "$*"; }
die() { printf '[norrorio-stub] error: %s\n' "$*" >&2; exit 1; }

need_root() { [ "$(id -u)" = 0 ] || die "run as root"; }

san_list() {
  local out="" name ip
  for name in "${NAMES[@]}"; do out+="${out:+,}DNS:$name"; done
  # Each IP is listed twice: as an iPAddress entry (checked by curl, OpenSSL, .NET) and as a
  # dNSName entry, because Mono 6.8's btls checks an IP-literal host only against dNSName entries.
  for ip in "${IPS[@]}"; do out+="${out:+,}IP:$ip,DNS:$ip"; done
  printf '%s' "$out"
}

make_ca() {
  if [ -s "$CERT_DIR/ca.crt" ] && [ -s "$CERT_DIR/ca.key" ] &&
     openssl x509 -in "$CERT_DIR/ca.crt" -noout -checkend $((30 * 86400)) >/dev/null; then
    return
  fi
  say "creating test CA in $CERT_DIR"
  install -d -m 700 "$CERT_DIR"
  local tag
  tag=$(openssl rand -hex 4)
  ( umask 077
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
      -keyout "$CERT_DIR/ca.key" -out "$CERT_DIR/ca.crt" \
      -subj "/O=NORRORIO VPN stub (local tests)/CN=NORRORIO VPN Stub Test CA $tag" \
      -addext "basicConstraints=critical,CA:TRUE" \
      -addext "keyUsage=critical,keyCertSign,cRLSign" \
      -addext "subjectKeyIdentifier=hash" 2>/dev/null )
  chmod 644 "$CERT_DIR/ca.crt"
  rm -f "$CERT_DIR/server.crt" "$CERT_DIR/server.key" "$CERT_DIR/san.txt"
}

make_server_cert() {
  local san
  san=$(san_list)
  if [ -s "$CERT_DIR/server.crt" ] && [ -s "$CERT_DIR/server.key" ] &&
     [ "$(cat "$CERT_DIR/san.txt" 2>/dev/null)" = "$san" ] &&
     openssl verify -CAfile "$CERT_DIR/ca.crt" "$CERT_DIR/server.crt" >/dev/null 2>&1 &&
     openssl x509 -in "$CERT_DIR/server.crt" -noout -checkend $((30 * 86400)) >/dev/null; then
    return
  fi
  say "issuing server certificate (RSA 2048, SHA-256) for: ${NAMES[*]} ${IPS[*]}"
  local work
  work=$(mktemp -d)
  cat >"$work/ext.cnf" <<EOF
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid,issuer
subjectAltName=$san
EOF
  ( umask 077
    openssl req -new -newkey rsa:2048 -sha256 -nodes -keyout "$work/server.key" -out "$work/server.csr" \
      -subj "/O=NORRORIO VPN stub (local tests)/CN=service.example" 2>/dev/null
    openssl x509 -req -in "$work/server.csr" -CA "$CERT_DIR/ca.crt" -CAkey "$CERT_DIR/ca.key" \
      -set_serial "0x$(openssl rand -hex 15)" -days 825 -sha256 -extfile "$work/ext.cnf" \
      -out "$work/server.crt" 2>/dev/null )
  install -m 600 "$work/server.key" "$CERT_DIR/server.key"
  install -m 644 "$work/server.crt" "$CERT_DIR/server.crt"
  printf '%s' "$san" >"$CERT_DIR/san.txt"
  rm -rf "$work"
}

mono_copies() {
  # Prints the files in Mono's machine store that hold our CA: new-certs/Trust/<subject hash>.N
  # (PEM, btls) and certs/Trust/ski-<key id>....cer (DER, managed stack).
  local fp hash ski f
  fp=$(openssl x509 -in "$CERT_DIR/ca.crt" -noout -fingerprint -sha256)
  hash=$(openssl x509 -in "$CERT_DIR/ca.crt" -noout -subject_hash)
  ski=$(openssl x509 -in "$CERT_DIR/ca.crt" -noout -ext subjectKeyIdentifier 2>/dev/null | tail -n 1 | tr -d ' :')
  for f in /usr/share/.mono/new-certs/Trust/"$hash".* /usr/share/.mono/certs/Trust/ski-"$ski"*.cer; do
    [ -f "$f" ] || continue
    if [ "$(openssl x509 -in "$f" -noout -fingerprint -sha256 2>/dev/null ||
            openssl x509 -inform DER -in "$f" -noout -fingerprint -sha256 2>/dev/null)" = "$fp" ]; then
      printf '%s\n' "$f"
    fi
  done
}

mono_store_has() {
  [ "$(mono_copies | wc -l)" -ge 2 ]
}

trust_ca() {
  local changed=0
  if ! cmp -s "$CERT_DIR/ca.crt" "$CA_FILE"; then
    install -m 644 "$CERT_DIR/ca.crt" "$CA_FILE"
    changed=1
  fi
  if [ "$changed" = 1 ] || ! openssl verify -CAfile /etc/ssl/certs/ca-certificates.crt "$CERT_DIR/server.crt" >/dev/null 2>&1; then
    say "installing the CA into the system store (update-ca-certificates)"
    update-ca-certificates 2>&1 >/dev/null | grep -v '^rehash: warning: skipping ca-certificates.crt' >&2 || true
  fi
  if command -v cert-sync >/dev/null; then
    if [ "$changed" = 1 ] || ! mono_store_has; then
      say "syncing the system store into Mono (cert-sync)"
      cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
    fi
  else
    say "warning: cert-sync not found; Mono will not trust the stub CA"
  fi
}

write_hosts() {
  # Rewrites /etc/hosts in place (it may be a bind mount), replacing our block if present.
  local block="$1" tmp
  tmp=$(mktemp)
  awk -v b="$BEGIN_MARK" -v e="$END_MARK" '
    $0 == b { skip = 1; next }
    $0 == e { skip = 0; next }
    !skip { print }' /etc/hosts >"$tmp"
  if [ -n "$block" ]; then printf '%s\n' "$block" >>"$tmp"; fi
  if ! cmp -s "$tmp" /etc/hosts; then
    cat "$tmp" >/etc/hosts
    say "updated /etc/hosts"
  fi
  rm -f "$tmp"
}

map_hosts() {
  local block name
  block="$BEGIN_MARK"
  for name in "${NAMES[@]}"; do block+=$'\n'"$HOSTS_IP $name"; done
  block+=$'\n'"$END_MARK"
  write_hosts "$block"
}

cmd_install() {
  need_root
  command -v openssl >/dev/null || die "openssl is required"
  install -d -m 755 "$STUB_HOME"
  make_ca
  make_server_cert
  trust_ca
  map_hosts
}

python_bin() {
  if [ -n "${STUB_PYTHON:-}" ]; then printf '%s' "$STUB_PYTHON"; return; fi
  local candidate
  for candidate in python3.11 python3; do
    if command -v "$candidate" >/dev/null && "$candidate" -c 'import sys; sys.exit(sys.version_info < (3, 8))'; then
      command -v "$candidate"; return
    fi
  done
  die "python 3.8+ not found (set STUB_PYTHON)"
}

running_pid() {
  local pid
  [ -s "$PID_FILE" ] || return 1
  pid=$(cat "$PID_FILE")
  [ -n "$pid" ] && [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' <"/proc/$pid/cmdline" | grep -qF "$HERE/server.py" || return 1
  printf '%s' "$pid"
}

ping_server() {
  curl -s -o /dev/null -w '%{http_code}' --max-time 2 --cacert "$CERT_DIR/ca.crt" \
    --resolve "service.example:$PORT:$1" "https://service.example:$PORT/__stub/ping" 2>/dev/null | grep -q '^200$'
}

cmd_start() {
  need_root
  cmd_install
  local pid probe
  if pid=$(running_pid); then
    say "already running (pid $pid); use restart to change options"
    return
  fi
  install -d -m 755 "$RUN_DIR"
  local args=(--host "$BIND" --port "$PORT" --cert-dir "$CERT_DIR")
  [ -n "$STATE_DIR" ] && args+=(--state-dir "$STATE_DIR")
  [ -n "${STUB_RELEASE_DIR:-}" ] && args+=(--release-dir "$STUB_RELEASE_DIR")
  local py
  py=$(python_bin)
  # setsid detaches it from this shell's session; output goes to the log.
  setsid "$py" "$HERE/server.py" "${args[@]}" "$@" >>"$LOG_FILE" 2>&1 </dev/null &
  pid=$!
  printf '%s\n' "$pid" >"$PID_FILE"
  probe=$BIND
  case "$probe" in 0.0.0.0|'') probe=127.0.0.1 ;; ::) probe='[::1]' ;; *:*) probe="[$probe]" ;; esac
  for _ in $(seq 1 50); do
    if ! kill -0 "$pid" 2>/dev/null; then
      rm -f "$PID_FILE"
      tail -n 20 "$LOG_FILE" >&2
      die "server exited during start (log: $LOG_FILE)"
    fi
    if ping_server "$probe"; then
      say "started (pid $pid) on https://$BIND:$PORT; log $LOG_FILE"
      return
    fi
    sleep 0.2
  done
  die "server (pid $pid) does not answer yet; see $LOG_FILE"
}

cmd_stop() {
  local pid
  if ! pid=$(running_pid); then
    rm -f "$PID_FILE"
    say "not running"
    return
  fi
  kill -TERM "$pid"
  for _ in $(seq 1 50); do
    kill -0 "$pid" 2>/dev/null || break
    sleep 0.1
  done
  if kill -0 "$pid" 2>/dev/null; then kill -KILL "$pid"; fi
  rm -f "$PID_FILE"
  say "stopped (pid $pid)"
}

cmd_status() {
  local pid
  if pid=$(running_pid); then say "running (pid $pid), log $LOG_FILE"; else say "not running"; fi
  if [ -s "$CERT_DIR/server.crt" ]; then
    openssl x509 -in "$CERT_DIR/server.crt" -noout -subject -enddate -ext subjectAltName 2>/dev/null | sed 's/^/  /'
  fi
  grep -q -F "$BEGIN_MARK" /etc/hosts && say "/etc/hosts block present" || say "/etc/hosts block absent"
}

cmd_uninstall() {
  need_root
  cmd_stop
  write_hosts ""
  if [ -f "$CA_FILE" ]; then
    rm -f "$CA_FILE"
    update-ca-certificates --fresh 2>&1 >/dev/null | grep -v '^rehash: warning: skipping ca-certificates.crt' >&2 || true
    say "removed the CA from the system store"
  fi
  if [ -s "$CERT_DIR/ca.crt" ]; then
    local f
    for f in $(mono_copies); do rm -f "$f"; say "removed $f"; done
  fi
}

command=${1:-install}
[ $# -gt 0 ] && shift
case "$command" in
  install) cmd_install ;;
  start) cmd_start "$@" ;;
  stop) cmd_stop ;;
  restart) cmd_stop; cmd_start "$@" ;;
  status) cmd_status ;;
  uninstall) cmd_uninstall ;;
  -h|--help|help) sed -n '2,22p' "$0" ;;
  *) die "unknown command: $command (install|start|stop|restart|status|uninstall)" ;;
esac
