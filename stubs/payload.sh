#!/bin/sh
# Writes the setup's stand-in payload into its Resources/: WebView2Setup.exe and app.msi (see README).
# A release puts the real files there instead. Needs the .NET SDK and wixl.
set -e
cd "$(dirname "$0")"
resources=../src/DataScanSetup/Resources
standin=StandIn/bin/Release/net48/StandIn.exe
dotnet build StandIn -c Release -nologo -v q
cp "$standin" "$resources/WebView2Setup.exe"
wixl -D StandIn="$standin" -o "$resources/app.msi" app.wxs
