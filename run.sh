#!/usr/bin/env bash
# bash run.sh encry|dencry '<JSON argument>': registers the CA client stand-in, starts the platform
# stand-in when nothing listens on 127.0.0.1:8790, and runs the host stand-in with the plug-in.
set -e
cd "$(dirname "$0")"
b=bin/Debug/net48
mono stubs/CAClient/$b/CAClient.exe --register
up() { (echo > /dev/tcp/127.0.0.1/8790) 2> /dev/null; }
if ! up; then
    mono stubs/PlatformServer/$b/PlatformServer.exe 8790 &
    until up; do sleep 0.2; done
fi
arg=$(printf %s "$2" | base64 -w0 | tr '+/' '-_' | tr -d '=')
mono stubs/Host/$b/Host.exe src/$b/ELDERA.Plugin.SELDEBEX.dll "$1" "$arg"
