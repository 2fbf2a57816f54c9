#!/usr/bin/env sh
# Builds the stand-in for the Beko X30 TR SDK into bin/: IntegrationHubCpp.dll and the three libraries it ships with.
cd "$(dirname "$0")" && mkdir -p bin && cc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -pthread -o bin/IntegrationHubCpp.dll bekox30.c -lm && for name in libcrypto-3 libusb-1.0 zlib1; do cc -shared -fPIC -o "bin/$name.dll" dependency.c || exit 1; done
