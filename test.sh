#!/usr/bin/env bash
# Installs what the tests need where it is missing, makes the two network namespaces the LAN
# tests use (the library's side and the gateway stand-in's side of a veth pair), builds, runs all
# tests in the library's namespace, and removes the namespaces. Run it as root.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v socat >/dev/null || missing+=(socat)
command -v ip >/dev/null || missing+=(iproute2)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}"
fi
[ -d stubs/node_modules ] || (cd stubs && npm ci --no-audit --no-fund)

PC_NS=lamp-pc
export LAMP_GW_NETNS=lamp-gw LAMP_PC_IP=10.123.45.1 LAMP_GW_IP=10.123.45.2
remove_namespaces() {
  ip netns del "$PC_NS" 2>/dev/null || true
  ip netns del "$LAMP_GW_NETNS" 2>/dev/null || true
}
remove_namespaces
trap remove_namespaces EXIT
ip netns add "$PC_NS"
ip netns add "$LAMP_GW_NETNS"
ip link add veth-pc netns "$PC_NS" type veth peer name veth-gw netns "$LAMP_GW_NETNS"
ip -n "$PC_NS" addr add "$LAMP_PC_IP/24" dev veth-pc
ip -n "$LAMP_GW_NETNS" addr add "$LAMP_GW_IP/24" dev veth-gw
ip -n "$PC_NS" link set lo up
ip -n "$PC_NS" link set veth-pc up
ip -n "$LAMP_GW_NETNS" link set lo up
ip -n "$LAMP_GW_NETNS" link set veth-gw up

dotnet build tests
log=$(mktemp)
status=0
ip netns exec "$PC_NS" dotnet test tests --no-build 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$log"
rm -f "$log"
exit $status
