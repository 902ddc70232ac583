#!/bin/sh
# Stand-in do cliente do jogo (system/l2.exe): mostra a pasta em que roda e os argumentos.
echo "l2 stand-in: pasta $(pwd)"
echo "l2 stand-in: argumentos: $*"
