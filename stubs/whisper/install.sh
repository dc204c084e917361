#!/bin/sh
# Puts the whisper-cli stand-in where LocalStt looks for whisper.cpp (with an empty model file).
d="${HOME}/.local/share/ZenreVia/whisper"
mkdir -p "$d"
cp "$(dirname "$0")/whisper-cli.exe" "$d/whisper-cli.exe"
chmod +x "$d/whisper-cli.exe"
[ -f "$d/ggml-base.bin" ] || : > "$d/ggml-base.bin"
echo "$d"
