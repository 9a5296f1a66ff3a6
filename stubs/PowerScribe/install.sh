#!/bin/sh
# Stand-in for the dictation application's installer (PowerScribe 360/One is a whole host program, not rebuilt).
# It puts the stand-in interop assemblies where the PowerScribe plug-in (011) looks for an installed client:
# - Nuance.IRadWhere.dll into the GAC folder %WINDIR%\Microsoft.NET\assembly\GAC_MSIL\Nuance.IRadWhere. Mono has no
#   Windows folder, so with MONO_IOMAP=all the plug-in looks in /Microsoft.NET/assembly/GAC_MSIL/Nuance.IRadWhere;
# - in Mono's registry, the RadWhereCOM class {1A11DFA2-B0B8-44B8-832B-F685447E7CE0} with its InprocServer32
#   CodeBase (Commissure.PACSConnector.dll, whose file version the plug-in reads) and
#   HKLM\SOFTWARE\Nuance\RadWhereCOM Location (its host is the RadPortal host: the server stand-in).
# Usage: sh stubs/PowerScribe/install.sh [--remove]   (after building stubs/PowerScribe; run as the agent's user)
set -e
here=$(cd "$(dirname "$0")" && pwd)
gac=/Microsoft.NET/assembly/GAC_MSIL/Nuance.IRadWhere
clsid='CLSID\{1A11DFA2-B0B8-44B8-832B-F685447E7CE0}'
if [ "$1" = "--remove" ]; then
  rm -rf "$gac"
  rmdir -p "$(dirname "$gac")" 2>/dev/null || true
  csharp -e "Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(@\"$clsid\", false); Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@\"SOFTWARE\Nuance\RadWhereCOM\", false);"
  exit 0
fi
mkdir -p "$gac/v4.0_1.0.0.0__null"
cp "$here/IRadWhere/bin/Debug/net48/Nuance.IRadWhere.dll" "$gac/v4.0_1.0.0.0__null/"
csharp -e "Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@\"$clsid\InprocServer32\").SetValue(\"CodeBase\", \"file:///$here/bin/Debug/net48/Commissure.PACSConnector.dll\"); Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Nuance\RadWhereCOM\").SetValue(\"Location\", \"http://127.0.0.1/RadWhere\");"
