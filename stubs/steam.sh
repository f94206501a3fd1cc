#!/usr/bin/env bash
# Stand-in for Steam, a host program that is not rebuilt: lays out a fresh temp folder as Steam
# leaves it (userdata/ with two accounts, one Favorites file, one non-account folder) and points
# HKCU\Software\Valve\Steam\SteamPath at it in Mono's registry. Prints the folder's path.
set -e
steam="$(mktemp -d)"
mkdir -p "$steam/userdata/100001/7/remote" "$steam/userdata/100002/7/remote" "$steam/userdata/anonymous"
printf '"Filters"\r\n{\r\n\t"favorites"\r\n\t{\r\n\t\t"1"\r\n\t\t{\r\n\t\t\t"name"\t\t"Old server"\r\n\t\t\t"address"\t\t"127.0.0.1:27017"\r\n\t\t\t"LastPlayed"\t\t"0"\r\n\t\t\t"appid"\t\t"346110"\r\n\t\t\t"accountid"\t\t"0"\r\n\t\t}\r\n\t}\r\n}\r\n' > "$steam/userdata/100001/7/remote/serverbrowser_hist.vdf"
STEAM_ROOT="$steam" csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", Environment.GetEnvironmentVariable("STEAM_ROOT"));' >&2
echo "$steam"
