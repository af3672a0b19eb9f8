#!/usr/bin/env python3
"""Makes a .dfu test file for the simulated devices: a firmware body followed by the 16-byte USB
DFU suffix the stand-ins read (bcdDevice, idProduct, idVendor, bcdDFU, "UFD", bLength 16 and a
CRC-32 over everything before the CRC: reflected polynomial 0xEDB88320, start 0xFFFFFFFF, no
final xor, i.e. the bitwise complement of zlib.crc32).

The version is given as major.minor and stored as two BCD bytes: 2.13 -> bcdDevice 0x0213; the
stand-ins read it back the same way (0x0213 -> "2.13", 0x0105 -> "1.5").

Example: make-dfu.py --vid 0x0B0E --pid 0x090F --version 2.13 link280.dfu
"""
import argparse
import struct
import zlib


def bcd_of(version):
    major, minor = (int(part) for part in version.split("."))
    if not (0 <= major <= 99 and 0 <= minor <= 99):
        raise SystemExit("version parts must be 0..99")
    return ((major // 10) << 12) | ((major % 10) << 8) | ((minor // 10) << 4) | (minor % 10)


def dfu_bytes(body, vid, pid, bcd_device, bcd_dfu=0x0100):
    suffix = struct.pack("<HHHH", bcd_device, pid, vid, bcd_dfu) + b"UFD" + bytes([16])
    data = body + suffix
    crc = zlib.crc32(data) ^ 0xFFFFFFFF
    return data + struct.pack("<I", crc)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--vid", required=True, type=lambda s: int(s, 0), help="USB vendor id, e.g. 0x0B0E")
    parser.add_argument("--pid", required=True, type=lambda s: int(s, 0), help="firmware update mode product id")
    parser.add_argument("--version", required=True, help="major.minor, stored as BCD bcdDevice")
    parser.add_argument("--size", type=int, default=4096, help="firmware body size in bytes (default 4096)")
    parser.add_argument("output")
    args = parser.parse_args()
    body = bytes((i * 31 + 7) & 0xFF for i in range(args.size))
    with open(args.output, "wb") as f:
        f.write(dfu_bytes(body, args.vid, args.pid, bcd_of(args.version)))


if __name__ == "__main__":
    main()
