#!/usr/bin/env bash
# Builds if needed, starts the backend stand-in and then the agent in the foreground, with their
# settings pointed at this machine.
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
EXE="$ROOT/src/bin/Debug/net48/Agent.Core.exe"
BACKEND="$ROOT/stubs/Backend/bin/Debug/net48/Backend.exe"
if [ ! -f "$EXE" ] || [ ! -f "$BACKEND" ] || [ -n "$(find src stubs -name '*.cs' -newer "$EXE" -print -quit)" ]; then
    dotnet build Agent.sln -nologo -v q
fi
export BACKEND_PORT="${BACKEND_PORT:-8380}"
export BACKEND_DATA_DIR="${BACKEND_DATA_DIR:-$ROOT/run/backend}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$ROOT/run/registry}"
export AGENT_DATA_DIR="${AGENT_DATA_DIR:-$ROOT/run/data}"
export AGENT_API_URL="${AGENT_API_URL:-http://127.0.0.1:$BACKEND_PORT/api/}"
export AGENT_CDN_URL="${AGENT_CDN_URL:-http://127.0.0.1:$BACKEND_PORT/cdn/}"
export AGENT_SECDNS_BIND="${AGENT_SECDNS_BIND:-127.0.0.2}"
export TEMP="${TEMP:-$ROOT/run/temp}"
export MONO_IOMAP=all
# The sample catalogs identify software and malware by files in this folder (\%AGENT_SAMPLES%\...).
export AGENT_SAMPLES="${AGENT_SAMPLES:-$ROOT/run/samples}"
mkdir -p "$MONO_REGISTRY_PATH" "$AGENT_DATA_DIR" "$BACKEND_DATA_DIR" "$TEMP"

# Sample files: the identification files, and the catalogs and policy packed into the free
# licence's CDN folder (corp id "free") under the names the agent asks for, with the patch files.
SAMPLES="$ROOT/stubs/Backend/samples"
CDN="$BACKEND_DATA_DIR/cdn/free"
mkdir -p "$AGENT_SAMPLES" "$CDN"
printf 'sample app 1.0\n' > "$AGENT_SAMPLES/sampleapp.bin"
printf 'sample tool 3.1\n' > "$AGENT_SAMPLES/sampletool.bin"
printf 'harmless stand-in for a known malware file\n' > "$AGENT_SAMPLES/samplemalware.bin"
for NAME in patches bankers; do
    sed "s#http://127.0.0.1:8380/#http://127.0.0.1:$BACKEND_PORT/#g" "$SAMPLES/$NAME.xml" > "$CDN/$NAME.xml.plain"
    mono "$BACKEND" pack catalog "$CDN/$NAME.xml.plain" "$CDN/$NAME.xml.enc"
    rm -f "$CDN/$NAME.xml.plain"
done
mono "$BACKEND" pack policy "$SAMPLES/policy.xml" "$CDN/policy.xml.enc"
cp "$SAMPLES"/*-update.sh "$CDN/"

# The secure DNS server stand-in: Debian's dnsmasq copied as `dns` (the process name the agent checks),
# with no upstream, answering from /etc/hosts on AGENT_SECDNS_BIND port 53 (UDP and TCP), registered in
# the run's registry as the service DnsService (the service control manager stand-in starts and stops it
# by that entry). It needs root for port 53 and runs as nobody once listening.
DNS_DIR="$ROOT/run/dns"
DNSMASQ="$(command -v dnsmasq || echo /usr/sbin/dnsmasq)"
stop_dns() {
    local pid
    pid="$(cat "$DNS_DIR/dns.pid" 2>/dev/null || true)"
    if [ -n "$pid" ] && [ "$(cat "/proc/$pid/comm" 2>/dev/null || true)" = dns ]; then
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 50); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.1
        done
    fi
}
if [ ! -x "$DNSMASQ" ]; then
    echo "dnsmasq is not installed (apt-get install dnsmasq-base): the secure DNS server stand-in is not started" >&2
elif [ "$(id -u)" != 0 ]; then
    echo "not root: the secure DNS server stand-in (port 53) is not started" >&2
else
    mkdir -p "$DNS_DIR"
    stop_dns
    cp "$DNSMASQ" "$DNS_DIR/dns.new"
    mv -f "$DNS_DIR/dns.new" "$DNS_DIR/dns"
    DNS_ARGS="--keep-in-foreground --conf-file=/dev/null --no-resolv --no-poll --bind-interfaces"
    DNS_ARGS="$DNS_ARGS --listen-address=$AGENT_SECDNS_BIND --port=53"
    DNS_ARGS="$DNS_ARGS --pid-file=$DNS_DIR/dns.pid --log-facility=$DNS_DIR/dns.log"
    mono "$BACKEND" register-service DnsService "$DNS_DIR/dns $DNS_ARGS"
    # shellcheck disable=SC2086
    "$DNS_DIR/dns" $DNS_ARGS &
fi

mono "$BACKEND" > "$BACKEND_DATA_DIR/backend.out" 2>&1 &
BACKEND_PID=$!
trap 'kill $BACKEND_PID 2>/dev/null || true; stop_dns' EXIT
until grep -q "listening" "$BACKEND_DATA_DIR/backend.out" 2>/dev/null; do
    kill -0 $BACKEND_PID 2>/dev/null || { cat "$BACKEND_DATA_DIR/backend.out"; exit 1; }
    sleep 0.2
done

# Ctrl+C and SIGTERM reach the agent as SIGTERM; it stops its workers and exits.
mono "$EXE" "$@" &
AGENT_PID=$!
trap 'kill -TERM $AGENT_PID 2>/dev/null || true' INT TERM
wait $AGENT_PID || wait $AGENT_PID
