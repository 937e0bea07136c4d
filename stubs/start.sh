#!/usr/bin/env bash
# Starts the program here, with stand-ins for what only Windows has: a Windows folder named by windir,
# a Steam folder, second library and registry key, and a download server on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build src -c Release
dotnet build stubs/Setup -c Release
setup=stubs/Setup/bin/Release/net48/Setup.exe

tmp=$(mktemp -d)
trap 'kill ${server:-} 2>/dev/null || true; rm -rf "$tmp"' EXIT

export windir=$tmp/Windows
mkdir -p "$windir/System32" "$windir/SysWOW64"

# stand_in <path> <file under the Windows folder>...: a copy of Setup.exe that installs those files
stand_in() {
    mkdir -p "$(dirname "$1")"
    { cat "$setup"; printf '\npayload:\n'; printf '%s\n' "${@:2}"; } > "$1"
}
directx='System32\d3dx11_43.dll System32\xinput1_3.dll SysWOW64\d3dx9_43.dll SysWOW64\d3dx11_43.dll'
vc2010='System32\msvcr100.dll'
vc2013='System32\msvcr120.dll System32\msvcp120.dll'
vc2022x64='System32\vcruntime140.dll System32\msvcp140.dll'
vc2022x86='SysWOW64\vcruntime140.dll SysWOW64\msvcp140.dll'

# Steam: the copies sit in a second library, listed in the Steam folder's libraryfolders.vdf
mkdir -p "$tmp/Steam/steamapps"
printf '"libraryfolders"\n{\n\t"1"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$tmp/Library" > "$tmp/Steam/steamapps/libraryfolders.vdf"
redist="$tmp/Library/steamapps/common/Steamworks Shared/_CommonRedist"
stand_in "$redist/DirectX/Jun2010/DXSETUP.exe" $directx
stand_in "$redist/vcredist/2010/vcredist_x64.exe" $vc2010
stand_in "$redist/vcredist/2013/vcredist_x64.exe" $vc2013
export HOME=$tmp/home
csharp -e "Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\\Valve\\Steam\").SetValue(\"SteamPath\", \"$tmp/Steam\");"

# Microsoft's download servers: the installers at the paths of the DownloadUrls
www=$tmp/www
stand_in "$www/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe" $directx
stand_in "$www/download/3/2/2/3224B87F-CFA0-4E70-BDA3-3DE650EFEBA5/vcredist_x64.exe" $vc2010
stand_in "$www/highdpimfc2013x64enu" $vc2013
stand_in "$www/vs/17/release/vc_redist.x64.exe" $vc2022x64
stand_in "$www/vs/17/release/vc_redist.x86.exe" $vc2022x86
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 "$port" --directory "$www" >/dev/null 2>&1 &
server=$!
export COMPONENT_DOWNLOAD_MIRROR=http://127.0.0.1:$port

MONO_IOMAP=all mono src/bin/Release/net48/ComponentInstaller.exe
