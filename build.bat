@echo off
rem Gera o L2Launcher.exe com o config.ini (e as imagens presentes) embutidos
dotnet build L2Launcher.csproj -c Release -o publicar
