#!/bin/sh
# Builds the native stitching stand-in into the folder given ($1), under the name that
# NCTechWrapper's DllImport resolves to on Linux: ".\GardaNia.ImageStitcher.NCTechCPPWrapper.dll.so".
set -e
cc -shared -fPIC -O2 -Wall -o "$1/.\\GardaNia.ImageStitcher.NCTechCPPWrapper.dll.so" "$(dirname "$0")/NCTechCPPWrapper.c" -lm
