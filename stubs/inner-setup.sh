#!/bin/sh
# Stand-in for the inner Velopack Setup.exe that `ConfluxSetupSupport run-install` starts.
# Takes only `--silent --installto DIR` and lays out what SetupDestination.HasIdentity and
# InstallationLayout.Resolve read of a Velopack install: Update.exe, packages/ and current/sq.version.
[ "$#" -eq 3 ] && [ "$1" = --silent ] && [ "$2" = --installto ] || { echo "usage: $0 --silent --installto DIR" >&2; exit 1; }
set -e
mkdir -p "$3/packages" "$3/current"
: > "$3/Update.exe"
cat > "$3/current/sq.version" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<package><metadata><id>Conflux.Client</id><version>1.0.0</version><channel>win-x64</channel><mainExe>ConfluxLauncher.exe</mainExe></metadata></package>
XML
