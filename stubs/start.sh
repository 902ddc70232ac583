#!/bin/sh
# Inicia o launcher com os stand-ins: compila, sobe o stand-in do servidor de atualização
# sobre stubs/servidor (porta 8090, a do config.ini), põe o stand-in do jogo em
# system/l2.exe ao lado do launcher e abre o launcher; o servidor para quando ele fecha.
set -e
cd "$(dirname "$0")/.."
dotnet build L2Launcher.csproj -c Release -o publicar -v q -nologo
dotnet build stubs/UpdateServer.csproj -c Release -o stubs/bin/servidor -v q -nologo
mkdir -p publicar/system
cp stubs/l2.sh publicar/system/l2.exe
chmod +x publicar/system/l2.exe
mono stubs/bin/servidor/UpdateServer.exe stubs/servidor 8090 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
sleep 1
cd publicar
MONO_IOMAP=all mono L2Launcher.exe "$@"
