#!/usr/bin/env bash
# STAND-IN packer: zips the stand-in client ("XSO Client" beside this script) for the Installer, and
# a patch for the Updater, into the stand-in server's files folder (or the folder given).
#   client.zip        the client with a version.txt of 1.0 and CONTENT_MB megabytes of random data
#   client-patch.zip  "XSO Client/version.txt" changed to 1.1, and new "XSO Client/patch-notes.txt"
#                     and "XSO Client/Content/patch-data.bin"
#   not-a-zip.zip     random bytes served as a zip, for trying "Download Again"
# Usage: stubs/pack-client.sh [OUT_FOLDER] [CONTENT_MB]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(mkdir -p "${1:-$here/GameServer/data/files}" && cd "${1:-$here/GameServer/data/files}" && pwd)
content_mb=${2:-8}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

mkdir -p "$work/full/XSO Client/Content" "$work/patch/XSO Client/Content"
cp "$here/XSO Client/FreeSO.exe" "$here/XSO Client/version.txt" "$work/full/XSO Client/"
head -c "$((content_mb * 1024 * 1024))" /dev/urandom > "$work/full/XSO Client/Content/data.bin"
echo "1.1" > "$work/patch/XSO Client/version.txt"
echo "Patch 1.1: the stand-in client's patch notes." > "$work/patch/XSO Client/patch-notes.txt"
head -c 16384 /dev/urandom > "$work/patch/XSO Client/Content/patch-data.bin"

rm -f "$out/client.zip" "$out/client-patch.zip"
(cd "$work/full" && python3 -m zipfile -c "$out/client.zip" "XSO Client")
(cd "$work/patch" && python3 -m zipfile -c "$out/client-patch.zip" "XSO Client")
head -c 65536 /dev/urandom > "$out/not-a-zip.zip"
ls -l "$out"
