#!/usr/bin/env sh
# Builds the stand-in for the Windows print spooler (winspool.drv) as bin/libwinspool.drv.so.
cd "$(dirname "$0")" && mkdir -p bin && cc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o bin/libwinspool.drv.so winspool.c
