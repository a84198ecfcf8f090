#!/usr/bin/env bash
# Host of the Sig-Net node stand-in: a network namespace joined to this machine by a veth pair,
# 198.18.0.1/24 on this side and 198.18.0.2/24 inside. Starts the stand-in there with the given
# arguments (see SigNetNode/SigNetNode.cs). Run as root; safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
ns=signet-node
ip netns list | grep -qw "$ns" || ip netns add "$ns"
if ! ip link show sn-host >/dev/null 2>&1; then
  ip link add sn-host type veth peer name sn-node
  ip link set sn-node netns "$ns"
fi
# Only IPv4 on the pair: nothing else is sent there.
sysctl -qw net.ipv6.conf.sn-host.disable_ipv6=1 || true
ip netns exec "$ns" sysctl -qw net.ipv6.conf.all.disable_ipv6=1 || true
ip addr replace 198.18.0.1/24 dev sn-host
ip link set sn-host up
ip netns exec "$ns" ip addr replace 198.18.0.2/24 dev sn-node
ip netns exec "$ns" ip link set sn-node up
ip netns exec "$ns" ip link set lo up
exec ip netns exec "$ns" mono "$here/SigNetNode/bin/${CONFIGURATION:-Debug}/net48/SigNetNode.exe" --address 198.18.0.2 "$@"
