#!/usr/bin/env bash
# The README's test command. Builds the program, its tests and the router stand-in, then runs the
# tests in a network namespace of their own, so that the console scan and the listeners never reach
# the machine's real network. Two namespaces joined by a veth pair:
#   netcomms-tests-PID    where the tests run: 10.201.0.1/24, lo, and a hosts file naming the consoles
#   netcomms-devices-PID  the router stand-in at 10.201.0.2, and one tftpd-hpa per console of
#                         stubs/consoles (10.201.0.11 on), serving that console's folder
# Everything started here is stopped, and both namespaces are deleted, when the script ends.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build stubs/RouterStub/RouterStub.csproj
dotnet build tests/NetCOMMS.Tests/NetCOMMS.Tests.csproj

tests_ns=netcomms-tests-$$
devices_ns=netcomms-devices-$$
router=10.201.0.2
pids=()

cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    ip netns del "$tests_ns" 2>/dev/null || true
    ip netns del "$devices_ns" 2>/dev/null || true
    rm -rf "/etc/netns/$tests_ns"
}
trap cleanup EXIT

ip netns add "$tests_ns"
ip netns add "$devices_ns"
ip link add nct$$ type veth peer name ncd$$
ip link set nct$$ netns "$tests_ns"
ip link set ncd$$ netns "$devices_ns"
ip -n "$tests_ns" addr add 10.201.0.1/24 dev nct$$
ip -n "$devices_ns" addr add $router/24 dev ncd$$
ip -n "$tests_ns" link set lo up
ip -n "$devices_ns" link set lo up
ip -n "$tests_ns" link set nct$$ up
ip -n "$devices_ns" link set ncd$$ up

hosts="127.0.0.1 localhost\n10.201.0.1 $HOSTNAME\n$router router\n"
address=11
for folder in stubs/consoles/*/; do
    ip -n "$devices_ns" addr add 10.201.0.$address/24 dev ncd$$
    ip netns exec "$devices_ns" in.tftpd --foreground --address 10.201.0.$address:69 --secure "$PWD/$folder" &
    pids+=($!)
    hosts+="10.201.0.$address $(basename "$folder")\n"
    address=$((address + 1))
done
mkdir -p "/etc/netns/$tests_ns"
printf "$hosts" > "/etc/netns/$tests_ns/hosts"

# The router: a CDC8 of version 2 on port 1, an MC_6448 of version 1 on port 5.
ip netns exec "$devices_ns" mono stubs/RouterStub/bin/Debug/net48/RouterStub.exe --listen $router --status-to 10.201.0.1 1=5:2 5=7:1 &
pids+=($!)
for i in $(seq 50); do
    ip netns exec "$tests_ns" bash -c "echo > /dev/tcp/$router/9760" 2>/dev/null && break
    sleep 0.2
done

NETCOMMS_TEST_NETNS=$tests_ns NETCOMMS_ROUTER=$router ip netns exec "$tests_ns" dotnet test --no-build tests/NetCOMMS.Tests/NetCOMMS.Tests.csproj
