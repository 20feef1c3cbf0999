#!/usr/bin/env bash
# Starts jalvabex with what it needs from stubs/, for a user on a machine without a hub, podman or
# a Kubernetes cluster: builds the solution once, puts the default config.yaml in place
# (/var/jalvabex/config.yaml, unless ~/.jalvabex/config.yaml or that one is there), starts the hub
# stand-in on the configured hub port (users in ~/.jalvabex-hub/users, alice:secret at first),
# copies the kubectl stand-in into the configured plugin folder and puts stubs/podman on PATH.
# Usage: ./jalvabex.sh COMMAND [OPTIONS]    for example: ./jalvabex.sh version
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out="$root/Mivavia.Jalvabex.Cmd/bin/Debug/net10.0"
hub="$root/stubs/hub/bin/Debug/net10.0"
if [ ! -f "$out/jalvabex.dll" ] || [ ! -f "$hub/hub.dll" ]; then
  dotnet build "$root/Jalvabex.sln" --nologo -v q >&2
fi
config="$HOME/.jalvabex/config.yaml"
if [ ! -f "$config" ]; then
  config=/var/jalvabex/config.yaml
  [ -f "$config" ] || { mkdir -p /var/jalvabex; cp "$out/config.yaml" "$config"; }
fi
port=$(sed -n 's|^ *hub: *http://[^:/]*:\([0-9]*\).*|\1|p' "$config")
plugins=$(sed -n 's|^ *plugins: *||p' "$config")
mkdir -p "$plugins"
cp "$root/stubs/plugins/kubectl" "$plugins/"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  data="$HOME/.jalvabex-hub"
  mkdir -p "$data"
  [ -f "$data/users" ] || echo "alice:secret" > "$data/users"
  nohup dotnet "$hub/hub.dll" --port "$port" --data "$data" --users "$data/users" > "$data/hub.log" 2>&1 &
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
fi
PATH="$root/stubs/podman:$PATH" exec dotnet "$out/jalvabex.dll" "$@"
