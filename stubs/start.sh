#!/usr/bin/env bash
# The start here: `stubs/start.sh [setup arguments…]` lays out a stand-in release folder for
# releases.talvidex.com and the .NET runtime download host, serves it on 127.0.0.1 with
# `python3 -m http.server`, points AutonomoSetup.exe.config at it, runs the built exe under Mono
# with the arguments and stubs/kernel32.c preloaded, and exits with setup's code. Sourced (by the
# tests), it only defines release_up and release_down.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
exe=$stubs/../src/AutonomoSetup/bin/Debug/net48/AutonomoSetup.exe

# release_up: sets $release (the served folder), $url (its address), $server, and $kernel32 (for LD_PRELOAD)
release_up() {
  release=$(mktemp -d)
  kernel32=$release/libkernel32.so
  gcc -shared -fPIC -o "$kernel32" "$stubs/kernel32.c" || return 1
  mkdir -p "$release/latest" "$release/dotnet/8.0" "$release/dotnet/10.0"
  mcs -out:"$release/AutonomoInstaller.exe" "$stubs/AutonomoInstaller.cs" || return 1
  truncate -s 1M "$release/AutonomoInstaller.exe"  # setup rejects a download under 1 MiB
  mcs -out:"$release/dotnet/8.0/windowsdesktop-runtime-win-x64.exe" "$stubs/WindowsDesktopRuntime.cs" || return 1
  cp "$release/dotnet/8.0/windowsdesktop-runtime-win-x64.exe" "$release/dotnet/10.0/"
  cp "$exe" "$release/AutonomoSetup.exe"

  local port
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
  url=http://127.0.0.1:$port
  cat > "$release/latest/manifest.json" <<JSON
{
  "setup": { "url": "$url/AutonomoSetup.exe", "sha256": "$(sha256sum "$exe" | cut -d' ' -f1)" },
  "installer": { "url": "$url/AutonomoInstaller.exe" }
}
JSON
  cat > "$exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ManifestUrl" value="$url/latest/manifest.json" />
    <add key="Dotnet8RuntimeUrl" value="$url/dotnet/8.0/windowsdesktop-runtime-win-x64.exe" />
    <add key="Dotnet10RuntimeUrl" value="$url/dotnet/10.0/windowsdesktop-runtime-win-x64.exe" />
  </appSettings>
</configuration>
XML
  python3 -m http.server "$port" --bind 127.0.0.1 --directory "$release" >/dev/null 2>&1 &
  server=$!
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
}

release_down() {
  kill "$server"
  rm -rf "$release"
}

[[ ${BASH_SOURCE[0]} == "$0" ]] || return 0
release_up || exit 1
LD_PRELOAD=$kernel32 mono "$exe" "$@"
code=$?
release_down
exit $code
