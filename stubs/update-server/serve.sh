#!/usr/bin/env bash
# Stand-in for the game's download server: serves this folder on 127.0.0.1 (port: first argument, else 8080).
cd "$(dirname "$0")" && exec python3 -m http.server --bind 127.0.0.1 "${1:-8080}"
