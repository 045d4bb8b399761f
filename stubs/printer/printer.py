#!/usr/bin/env python3
"""Stand-in for an ESC/POS receipt printer (Citizen CBM1000II / PPU700) on a serial port.

It opens a pseudo-terminal linked at PATH (the COM port in the program's settings) and, with
--link, also at /dev/ttyUSBn so that SerialPort.GetPortNames lists it. It takes text in code page
866 (table 7), ESC @, ESC t, ESC R, ESC a (justification), ESC M (font), ESC d (feed), GS a,
GS R, GS v 0 (raster images) and GS V (cut), and answers DLE EOT 2, 3 and 4 with status bytes
for the state chosen by --state: ok, paper (paper out), cover (cover open), or silent (no
answer at all). Each cut receipt goes to OUT/NNNN.txt, its images to OUT/NNNN-K.png; every
operation is written to OUT/journal.txt. With paper out or the cover open nothing is printed.

    python3 stubs/printer/printer.py /tmp/ttyPRN --out /tmp/printers-out [--state ok] [--link /dev/ttyUSB7]
"""
import argparse
import os
import signal
import struct
import sys
import zlib

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "serial"))
from ptylink import open_pty  # noqa: E402

ESC, GS, DLE = 0x1B, 0x1D, 0x10

# DLE EOT n: fixed bits 1 and 4 set; n=2 bit 2 cover open, n=4 bits 5-6 paper end
STATUS = {
    "ok": {2: 0x12, 3: 0x12, 4: 0x12},
    "paper": {2: 0x12 | 0x20, 3: 0x12, 4: 0x12 | 0x60},
    "cover": {2: 0x12 | 0x04, 3: 0x12, 4: 0x12},
}


def write_png(path, width, height, rows):
    """rows: ESC/POS raster rows (1 = black); PNG 1-bit grayscale has 1 = white."""
    raw = b"".join(b"\0" + bytes(b ^ 0xFF for b in row) for row in rows)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 1, 0, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


class Printer:
    def __init__(self, out, state, send):
        self.out, self.state, self.send = out, state, send
        self.number = len([n for n in os.listdir(out) if n.endswith(".txt") and n[:4].isdigit()])
        self.reset()
        self.new_receipt()

    def reset(self):
        self.table, self.font, self.justify = 7, 0, 0

    def new_receipt(self):
        self.lines, self.line, self.images = [], bytearray(), []

    def journal(self, text):
        with open(os.path.join(self.out, "journal.txt"), "a", encoding="utf-8") as f:
            f.write(text + "\n")

    def text(self, s):
        self.flush_line()
        self.lines.append(s)

    def flush_line(self):
        if self.line:
            self.lines.append(self.line.decode("cp866" if self.table == 7 else "cp437"))
            self.line = bytearray()

    def cut(self):
        self.flush_line()
        if self.state in ("paper", "cover"):
            self.journal("cut: not printed (%s)" % self.state)
        else:
            self.number += 1
            name = "%04d" % self.number
            for k, (w, h, rows) in enumerate(self.images, 1):
                write_png(os.path.join(self.out, "%s-%d.png" % (name, k)), w, h, rows)
            with open(os.path.join(self.out, name + ".txt"), "w", encoding="utf-8") as f:
                f.write("\n".join(self.lines) + "\n")
            self.journal("cut %s.txt" % name)
        self.new_receipt()

    def feed(self, data):
        """Takes commands from data; returns the bytes of an incomplete command left over."""
        i = 0
        while i < len(data):
            b = data[i]
            need = 1
            if b == DLE:
                need = 3
                if len(data) - i < need:
                    break
                n = data[i + 2]
                if self.state != "silent" and data[i + 1] == 0x04 and n in (2, 3, 4):
                    self.send(bytes([STATUS[self.state][n]]))
                self.journal("status %d" % n)
            elif b in (ESC, GS):
                if len(data) - i < 2:
                    break
                c = chr(data[i + 1])
                if b == ESC and c == "@":
                    need = 2
                    self.reset()
                    self.journal("init")
                elif b == GS and c == "R":
                    need = 4
                elif b == GS and c == "V":
                    if len(data) - i < 3:
                        break
                    need = 4 if data[i + 2] in (65, 66) else 3
                    if len(data) - i >= need:
                        self.cut()
                elif b == GS and c == "v":
                    if len(data) - i < 8:
                        break
                    m, xb, h = data[i + 3], data[i + 4] | data[i + 5] << 8, data[i + 6] | data[i + 7] << 8
                    need = 8 + xb * h
                    if len(data) - i >= need:
                        body = data[i + 8:i + need]
                        self.images.append((xb * 8, h, [body[r * xb:(r + 1) * xb] for r in range(h)]))
                        self.text("[image %04d-%d.png %dx%d]" % (self.number + 1, len(self.images), xb * 8, h))
                        self.journal("image %dx%d mode %d justify %d" % (xb * 8, h, m, self.justify))
                else:
                    need = 3
                    if len(data) - i < need:
                        break
                    n = data[i + 2]
                    if b == ESC and c == "t":
                        self.flush_line()
                        self.table = n
                    elif b == ESC and c == "a":
                        self.justify = n
                        self.journal("justify %d" % n)
                    elif b == ESC and c == "M":
                        if n != self.font:
                            self.text("[font %d]" % n)
                        self.font = n
                        self.journal("font %d" % n)
                    elif b == ESC and c == "d":
                        self.flush_line()
                        self.lines.extend([""] * n)
                        self.journal("feed %d" % n)
                    elif not ((b == ESC and c == "R") or (b == GS and c == "a")):
                        self.journal("unknown %02x %02x %02x" % (b, data[i + 1], n))
                if len(data) - i < need:
                    break
            elif b == 0x0A:
                self.lines.append(self.line.decode("cp866" if self.table == 7 else "cp437"))
                self.line = bytearray()
            elif b >= 0x20:
                self.line.append(b)
            i += need
        return data[i:]


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("path", help="pty link, the COM port in the settings, e.g. /tmp/ttyPRN")
    parser.add_argument("--out", required=True, help="folder for receipts and journal.txt")
    parser.add_argument("--state", choices=["ok", "paper", "cover", "silent"], default="ok")
    parser.add_argument("--link", help="also link the pty here, e.g. /dev/ttyUSB7")
    args = parser.parse_args()

    os.makedirs(args.out, exist_ok=True)
    master, _slave = open_pty(args.path)
    links = [args.path]
    if args.link:
        if os.path.lexists(args.link):
            os.remove(args.link)
        os.symlink(os.path.realpath(args.path), args.link)
        links.append(args.link)

    def stop(*_):
        for link in links:
            if os.path.islink(link):
                os.remove(link)
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    printer = Printer(args.out, args.state, lambda reply: os.write(master, reply))
    printer.journal("ready %s state %s" % (args.path, args.state))
    print("ready", flush=True)
    pending = b""
    while True:
        pending = printer.feed(pending + os.read(master, 65536))


if __name__ == "__main__":
    main()
