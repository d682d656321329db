#!/bin/sh
# Stand-in for a Windows 11 23H2 PC: Mono's registry has no Windows version keys, so this
# writes the values that Win reads (CurrentBuildNumber 22631, DisplayVersion 23H2, ProductName)
# into Mono's HKLM. Run it as the user who starts the program (root here: HKLM is /etc/mono/registry).
# `stubs/win11.sh remove` takes them out again.
set -e
key='HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
if [ "$1" = remove ]; then
    csharp -e "Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@\"SOFTWARE\Microsoft\Windows NT\", false);"
    exit 0
fi
csharp -e "
Microsoft.Win32.Registry.SetValue(@\"$key\", \"CurrentBuildNumber\", \"22631\");
Microsoft.Win32.Registry.SetValue(@\"$key\", \"DisplayVersion\", \"23H2\");
Microsoft.Win32.Registry.SetValue(@\"$key\", \"ProductName\", \"Windows 10 Pro\");"
