# Stand-in for the update server: serves this folder (surum.json) on 127.0.0.1. Usage: sh stubs/update-server/serve.sh [PORT], default 8765.
exec python3 -m http.server --bind 127.0.0.1 "${1:-8765}" --directory "$(dirname "$0")"
