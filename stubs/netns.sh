#!/usr/bin/env bash
# Stand-in for the home network: runs the given command in a private network namespace whose
# loopback carries multicast, so the SSDP search, the TV stand-in and its answers stay on this machine.
exec unshare -n bash -c 'ip link set lo up multicast on && ip route add 224.0.0.0/4 dev lo && exec "$@"' netns "$@"
