#!/usr/bin/env bash
# Builds the tests, then runs them in a network namespace of their own that holds only loopback:
# the network scan pings every host of the machine's /24, which there is 127.0.0.1 to 127.0.0.254.
# Mono's Ping looks each address up by name, so the namespace's hosts file names them all.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/CALDAVO.Tests.csproj
ns=caldavo-tests-$$
mkdir -p /etc/netns/$ns
{ echo "127.0.0.1 localhost $(hostname)"; for i in $(seq 2 254); do echo "127.0.0.$i host$i"; done; } > /etc/netns/$ns/hosts
ip netns add $ns
trap 'ip netns del $ns; rm -rf /etc/netns/$ns' EXIT
ip netns exec $ns ip link set lo up
# libgdiplus's RotateFlip of a 24-bit bitmap reads two bytes past the end of its pixels; with every
# large block mapped on its own, those bytes lie in the block's last page and the test host lives.
ip netns exec $ns env MALLOC_MMAP_THRESHOLD_=131072 dotnet test tests/CALDAVO.Tests.csproj --no-build
