#!/bin/sh
# Start command with the stand-ins: builds the client into stubs/client/bin (so Root is stubs/),
# registers the Flash plug-in's stand-in in Mono's registry and starts the client on the current display.
set -e
cd "$(dirname "$0")"
dotnet build ../src -o client/bin -nologo -v q
csharp -e 'Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot,Microsoft.Win32.RegistryView.Registry32).CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11cf-96B8-444553540000}\InprocServer32").SetValue(null,@"'"$PWD"'/flash/Flash32.ocx");'
exec mono client/bin/ShenjiangClient.exe "$@"
