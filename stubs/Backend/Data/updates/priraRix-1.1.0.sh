#!/bin/sh
# Stand-in installer (backend stand-in data): records that the priraRix 1.1.0 update ran.
mkdir -p "$HOME/.prirarix/updates"
echo "priraRix 1.1.0 installed $(date -u +%Y-%m-%dT%H:%M:%SZ)" >> "$HOME/.prirarix/updates/installed.log"
