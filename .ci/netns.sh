#!/usr/bin/env bash
# Makes the two test hosts, idempotently: rvphone (10.77.0.1/24) and rvpanel (10.77.0.2/24),
# joined by a veth pair, loopback up in both.
set -e
for ns in rvphone rvpanel; do
  ip netns list | grep -qw "$ns" || ip netns add "$ns"
  ip -n "$ns" link set lo up
done
if ! ip -n rvphone link show veth-phone >/dev/null 2>&1; then
  ip link add veth-phone type veth peer name veth-panel
  ip link set veth-phone netns rvphone
  ip link set veth-panel netns rvpanel
fi
ip -n rvphone addr replace 10.77.0.1/24 dev veth-phone
ip -n rvpanel addr replace 10.77.0.2/24 dev veth-panel
ip -n rvphone link set veth-phone up
ip -n rvpanel link set veth-panel up
