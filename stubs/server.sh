#!/usr/bin/env bash
# Stand-in for the support server (https://support.example): builds stubs/RemoteClient.cs, serves it
# as /pomoc and /pub/AnyplaceQuickSupport.exe on 127.0.0.1, and runs the given command with RAS_URL
# pointing there. The server stops when the command ends; its exit code is the command's.
set -u
root=$(mktemp -d)
mkdir -p "$root/pub"
mcs -out:"$root/pomoc" "$(dirname "$0")/RemoteClient.cs" || exit 1
cp "$root/pomoc" "$root/pub/AnyplaceQuickSupport.exe"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root" >/dev/null 2>&1 &
server=$!
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
RAS_URL="http://127.0.0.1:$port" "$@"
rc=$?
kill "$server"
rm -rf "$root"
exit $rc
