#!/usr/bin/env bash
# Stand-in network for the terminal (run as root): the namespace "ted", made anew each time, joined to
# this side by a veth pair, so that the terminal binds the same data port as the computer.
set -e
ip netns del ted 2>/dev/null || true
ip link del ted0 2>/dev/null || true
ip netns add ted
ip link add ted0 type veth peer name ted1 netns ted
ip addr add 10.77.0.1/24 dev ted0
ip link set ted0 up
ip -n ted addr add 10.77.0.2/24 dev ted1
ip -n ted link set ted1 up
