# Stand-in firmware maker: writes a tiny 2-block UF2 for every asset named in releases.json.
import json, os, re, struct

HERE = os.path.dirname(os.path.abspath(__file__))
FAMILY = {"pico": 0xE48BFF56, "pico2": 0xE48BFF59}  # RP2040, RP2350 ARM-S
FLASH = 0x10000000
BLOCKS = 2

def uf2(version, board):
    text = (f"JALNETEC-FW version={version} board={board}\n"
            "Stand-in firmware image made by make-uf2.py; not a program.\n").encode("ascii")
    data = text.ljust(256 * BLOCKS, b"\0")
    out = b""
    for n in range(BLOCKS):
        header = struct.pack("<8I", 0x0A324655, 0x9E5D5157, 0x00002000, FLASH + 256 * n, 256, n, BLOCKS, FAMILY[board])
        out += header + data[256 * n:256 * (n + 1)].ljust(476, b"\0") + struct.pack("<I", 0x0AB16F30)
    return out

with open(os.path.join(HERE, "releases.json")) as f:
    releases = json.load(f)
for release in releases:
    for asset in release["assets"]:
        m = re.fullmatch(r"jalnetec-usb-(.+)-(pico2?)\.uf2", asset["name"])
        with open(os.path.join(HERE, asset["name"]), "wb") as f:
            f.write(uf2(m.group(1), m.group(2)))
        print(asset["name"])
