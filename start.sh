#!/usr/bin/env bash
# Starts Albetro on this machine: a PostgreSQL cluster kept in .data/postgres, then the server.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
echo "Program.cs is not in the build yet, so the server cannot start." >&2
exit 1
