#!/usr/bin/env python3
# Makes a disc image in the stand-in format that stubs/nodtool reads (not a real Wii disc image):
#   make-disc.py FOLDER IMAGE [ID]            FOLDER holds sys/ and files/
#   make-disc.py --sample FOLDER [IMAGE [ID]] first fills FOLDER with a small sample game folder
# Image = 0x440-byte disc header (FOLDER/sys/boot.bin when present, else a new one; ID at offset 0, default RWLE01 or
# boot.bin's; Wii magic at 0x18, title at 0x20) + marker + tar of sys/ and files/. The sample's sys/main.dol is bytes
# of ours, not the game's main.dol, so the launchers' main.dol check refuses it, as it must.
import os, sys, tarfile

HEADER, MARK = 0x440, b"STAND-IN-DISC-TAR\n"

def sample(folder):
    os.makedirs(os.path.join(folder, "sys"), exist_ok=True)
    os.makedirs(os.path.join(folder, "files", "Sound"), exist_ok=True)
    with open(os.path.join(folder, "sys", "main.dol"), "wb") as f:
        f.write(b"Stand-in main.dol from stubs/make-disc.py --sample: not the game's file.\n" * 64)
    with open(os.path.join(folder, "files", "opening.bnr"), "w") as f:
        f.write("stand-in banner\n")
    with open(os.path.join(folder, "files", "Sound", "readme.txt"), "w") as f:
        f.write("stand-in sound folder\n")

def make(folder, image, game_id=None):
    boot = os.path.join(folder, "sys", "boot.bin")
    if os.path.isfile(boot):
        head = open(boot, "rb").read(HEADER).ljust(HEADER, b"\0")
    else:
        head = bytearray(HEADER)
        head[0:6] = b"RWLE01"
        head[0x18:0x1C] = bytes.fromhex("5D1C9EA3")
        head[0x20:0x20 + 28] = b"STAND-IN DISC (not the game)"
    head = bytearray(head)
    if game_id:
        head[0:6] = game_id.encode("ascii")[:6].ljust(6, b"0")
    with open(image, "wb") as f:
        f.write(bytes(head) + MARK)
        with tarfile.open(fileobj=f, mode="w:") as tar:
            for top in ("sys", "files"):
                if os.path.isdir(os.path.join(folder, top)):
                    tar.add(os.path.join(folder, top), arcname=top)
    print("%s: %s, %d bytes" % (image, bytes(head[:6]).decode("ascii", "replace"), os.path.getsize(image)))

args = sys.argv[1:]
if args[:1] == ["--sample"] and len(args) >= 2:
    sample(args[1])
    args = args[1:] if len(args) > 2 else []
if len(args) in (2, 3):
    make(*args)
elif sys.argv[1:2] != ["--sample"]:
    sys.stderr.write("usage: make-disc.py FOLDER IMAGE [ID] | make-disc.py --sample FOLDER [IMAGE [ID]]\n")
    sys.exit(2)
