#!/usr/bin/env bash
# Installs from Debian's packages what the build, the tests and the program need beside the .NET SDK:
# Mono (runs the net48 program and tests), Xvfb, and CUPS, libcups and socat for the printer stand-in.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete xvfb xauth cups cups-client libcups2-dev socat >/dev/null
