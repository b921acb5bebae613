#!/bin/sh
# Stand-in for what Windows and the product's installer hold in the registry, which the Configurator
# reads: seeds Mono's registry ($MONO_REGISTRY_PATH, else /etc/mono/registry) with the product's key
# (its "Root Directory", the install folder) and Windows' ProductName.
#   seed-registry.sh <install folder>
set -e
reg="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software"
value() { # <key folder> <name> <value>
    mkdir -p "$1"
    printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$3" > "$1/values.xml"
}
value "$reg/bigfix/eltevia dss" "Root Directory" "$1"
value "$reg/microsoft/windows nt/currentversion" "ProductName" "Windows Server 2008 R2 Enterprise"
