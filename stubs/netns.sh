#!/usr/bin/env bash
# Stand-in for the networks of a whole remote session on one machine: three network namespaces
# (radio, station, operator) joined by veth links, so that the radio, the station agent and the
# operator's bridges can each hold the radio's fixed ports (TCP 4992, UDP 4991/4992).
#
#   rs-radio  10.77.1.2 ──(station LAN)── 10.77.1.1  rs-station  10.77.0.2 ─┐
#                                                                            ├─ rs-br0 10.77.0.1 (this machine:
#                                              rs-operator 10.77.0.3 ───────┘   control-plane stand-in)
#
# Usage: stubs/netns.sh up | down        (needs root)
set -euo pipefail

down() {
  for ns in rs-radio rs-station rs-operator; do ip netns del "$ns" 2>/dev/null || true; done
  ip link del rs-br0 2>/dev/null || true
}

up() {
  down
  for ns in rs-radio rs-station rs-operator; do
    ip netns add "$ns"
    ip -n "$ns" link set lo up
  done

  # The station's LAN: radio <-> station.
  ip link add rs-lan-r netns rs-radio type veth peer name rs-lan-s netns rs-station
  ip -n rs-radio addr add 10.77.1.2/24 dev rs-lan-r
  ip -n rs-station addr add 10.77.1.1/24 dev rs-lan-s
  ip -n rs-radio link set rs-lan-r up
  ip -n rs-station link set rs-lan-s up

  # The "internet": station and operator on a bridge that this machine joins at 10.77.0.1.
  ip link add rs-br0 type bridge
  ip addr add 10.77.0.1/24 dev rs-br0
  ip link set rs-br0 up
  for pair in "rs-station 10.77.0.2 rs-st" "rs-operator 10.77.0.3 rs-op"; do
    set -- $pair
    ip link add "$3-in" netns "$1" type veth peer name "$3-br"
    ip link set "$3-br" master rs-br0 up
    ip -n "$1" addr add "$2/24" dev "$3-in"
    ip -n "$1" link set "$3-in" up
  done
}

case "${1:-}" in
  up) up ;;
  down) down ;;
  *) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
