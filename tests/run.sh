#!/bin/sh
# Compila o launcher, o stand-in do servidor e os testes, e roda todos os testes
# (xunit console sob mono, numa tela do Xvfb, pois alguns testes abrem janelas).
set -e
cd "$(dirname "$0")"
dotnet build L2Launcher.Tests.csproj -v q -nologo
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" bin/Debug/net48/L2Launcher.Tests.dll -noshadow
