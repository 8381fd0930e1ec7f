#!/bin/sh
# Sample patch served by the backend stand-in's CDN: it only records that it ran.
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) sampletool 3.2 installed" >> "${AGENT_SAMPLES:-/tmp}/patches.log"
