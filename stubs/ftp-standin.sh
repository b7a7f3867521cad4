#!/usr/bin/env bash
# Stand-in for the switcher's FTP server: Debian's pyftpdlib on 127.0.0.1 port 21 (anonymous,
# writable, passive), serving a folder laid out like the device storage. The root holds one folder
# per storage ("sdcard"); the program finds a storage by its "images" folder, stages uploads in
# images/vutmp itself, and browses the video and record folders. Missing folders and two small
# files (a generated PNG and a tiny .mp4 placeholder) are made on start; existing files are kept.
# Usage: stubs/ftp-standin.sh [FOLDER] [PORT]   (defaults /tmp/switcher-storage and 21)
# Needs: apt-get install -y python3-pyftpdlib   (Debian's /usr/bin/python3, not another python)
set -euo pipefail
root="${1:-/tmp/switcher-storage}"
port="${2:-21}"
storage="$root/sdcard"
mkdir -p "$storage/images" "$storage/videos" "$storage/videos 1" "$storage/videos 2" \
         "$storage/player 1" "$storage/player 2" "$storage/ISO_record" "$storage/record PGM&ISO"
/usr/bin/python3 - "$storage" <<'EOF'
import os, struct, sys, zlib
storage = sys.argv[1]
png = os.path.join(storage, "images", "logo.png")
if not os.path.exists(png):
    # 16x16 RGB picture, one colour gradient, as a minimal valid PNG.
    w = h = 16
    raw = b"".join(b"\0" + bytes(v for x in range(w) for v in (x * 16, y * 16, 128)) for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    with open(png, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))
for name in ("videos 1/clip1.mp4", "videos 1/clip2.mp4"):
    path = os.path.join(storage, name)
    if not os.path.exists(path):
        with open(path, "wb") as f:
            f.write(b"\0\0\0\x18ftypisom\0\0\0\0isomiso2")   # an ftyp box only: a placeholder, not playable
EOF
echo "ftp stand-in: serving $root on ftp://127.0.0.1:$port/"
exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$port" -w -d "$root"
