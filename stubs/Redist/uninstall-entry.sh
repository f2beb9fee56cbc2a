#!/bin/sh
# Stand-in for what a Windows installer leaves behind: its entry under
# HKLM\SOFTWARE\[WOW6432Node\]Microsoft\Windows\CurrentVersion\Uninstall, written into Mono's registry
# (lower-case key folders holding values.xml). Usage: uninstall-entry.sh software|software/wow6432node KEY "DisplayName"
k="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/$1/microsoft/windows/currentversion/uninstall/$2"
mkdir -p "$k" && printf '<values>\n<value name="DisplayName" type="string">%s</value>\n</values>\n' "$3" > "$k/values.xml"
