#!/usr/bin/env bash
# Builds if needed and starts the agent in the foreground with its settings pointed at this machine.
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
EXE="$ROOT/src/bin/Debug/net48/Agent.Core.exe"
if [ ! -f "$EXE" ] || [ -n "$(find src stubs -name '*.cs' -newer "$EXE" -print -quit)" ]; then
    dotnet build src/Agent.Core.csproj -nologo -v q
fi
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$ROOT/run/registry}"
export AGENT_DATA_DIR="${AGENT_DATA_DIR:-$ROOT/run/data}"
export AGENT_API_URL="${AGENT_API_URL:-http://127.0.0.1:8380/api/}"
export AGENT_CDN_URL="${AGENT_CDN_URL:-http://127.0.0.1:8380/cdn/}"
export AGENT_SECDNS_BIND="${AGENT_SECDNS_BIND:-127.0.0.2}"
export MONO_IOMAP=all
mkdir -p "$MONO_REGISTRY_PATH" "$AGENT_DATA_DIR"
exec mono "$EXE" "$@"
