#!/usr/bin/env bash
# Stand-in for the installed product on Windows, for running the program under Mono.
# Usage: stubs/install.sh DIR [VERSION] [client]
# Lays out DIR/root (the install folder) and DIR/Windows (System32 and SysWOW64), and registers
# the install in Mono's registry (MONO_REGISTRY_PATH, default /etc/mono/registry).
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
dir=$(cd "$1" && pwd)
root=$dir/root
mkdir -p "$root/3rdPrograms/UFFileInformation" "$root/Admin" "$root/SmartClient" "$dir/Windows/System32" "$dir/Windows/SysWOW64"
cp "$here/CP-1.xml" "$here/KB-1.xml" "$here/U8ERP-SmartClient.xml" "$root/3rdPrograms/UFFileInformation/"
cp "$here/U8TaskService.xml" "$here/U8TaskService.exe.config" "$root/"
echo "stand-in system library" > "$dir/Windows/System32/UFSample.dll"

keys=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/selsaro/wf/v8.700
register() {
  mkdir -p "$keys/$1"
  printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$2" > "$keys/$1/values.xml"
}
register install/currentinstpath "$root"
register version "${2:-16.000}"
rm -rf "$keys/install/onlyclient"
if [ "$3" = client ]; then register install/onlyclient 1; fi
