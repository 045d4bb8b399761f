#!/usr/bin/env python3
"""Stand-in for a bill validator on a serial line: CashCode CCNET, JCM ID003 or ICT002.

    billvalidator.py ccnet|id003|ict002 PTY_PATH [BILL ...] [--delay SECONDS]

Opens a pseudo-terminal linked at PTY_PATH (the COM port in the program's settings) and answers
the controller in the protocol chosen. A customer puts in the BILLs (roubles, each one the
validator's table holds), one after another, while the validator is enabled; each waits in
escrow until the controller stacks or returns it. SIGUSR1 pulls the drop cassette out, the next
SIGUSR1 puts it back. Each operation goes to the journal on stdout.
"""
import argparse
import os
import select
import signal
import sys
import time

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "serial"))
from ptylink import open_pty


def crc16(data):
    """CRC-16 of CCNET and ID003: polynomial 0x8408 (reflected), starting at 0."""
    crc = 0
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8408 if crc & 1 else crc >> 1
    return crc


class Validator:
    """What the three protocols share: power up, enabled, the bill on its way, the cassette.

    state: powerup, init, ready, accepting, escrow, stacking, stacked, returning, returned.
    """
    TABLE = []

    def __init__(self, fd, bills, delay):
        self.fd, self.bills, self.delay = fd, list(bills), delay
        self.enabled = False
        self.bill = None            # index in TABLE of the bill on its way
        self.cassette_out = False
        self.buf = b""
        self.set("powerup")

    def log(self, text):
        print(text, flush=True)

    def set(self, state):
        self.state, self.since = state, time.monotonic()

    def elapsed(self, seconds):
        return time.monotonic() - self.since >= seconds

    def write(self, data):
        os.write(self.fd, bytes(data))

    def toggle_cassette(self):
        self.cassette_out = not self.cassette_out
        self.log("cassette " + ("pulled out" if self.cassette_out else "put back"))

    def value(self):
        return self.TABLE[self.bill]

    def tick(self):
        """Moves on the states that end by themselves; the customer puts in the next bill."""
        if self.state == "init" and self.elapsed(0.5):
            self.set("ready")
        elif (self.state == "ready" and self.enabled and self.bills and not self.cassette_out
              and self.elapsed(self.delay)):
            self.bill = self.TABLE.index(self.bills.pop(0))
            self.log(f"customer puts in {self.value()}")
            self.set("accepting")
        elif self.state == "accepting" and self.elapsed(0.3):
            self.set("escrow")
            self.log(f"escrow {self.value()}")
            self.entered()
        elif self.state in ("stacking", "returning") and self.elapsed(0.3):
            self.set("stacked" if self.state == "stacking" else "returned")
            self.log(f"{self.state} {self.value()}")
            self.entered()

    def entered(self):
        """A protocol that tells of a state by itself does it here."""

    def stack(self):
        if self.state != "escrow":
            return False
        self.log("stack")
        self.set("stacking")
        return True

    def give_back(self):
        if self.state != "escrow":
            return False
        self.log("return")
        self.set("returning")
        return True

    def reset(self):
        self.log("reset")
        self.bill = None
        self.set("init")


class FramedValidator(Validator):
    """CCNET and ID003: frames of SYNC, (address,) length of the whole frame, data, CRC-16."""
    SYNC, HEAD = 0, 0

    def feed(self, data):
        self.buf += data
        while len(self.buf) >= self.HEAD:
            if self.buf[0] != self.SYNC:
                self.buf = self.buf[1:]
                continue
            size = self.buf[self.HEAD - 1]
            if len(self.buf) < size:
                break
            frame, self.buf = self.buf[:size], self.buf[size:]
            if size < self.HEAD + 3 or crc16(frame[:-2]) != frame[-2] | frame[-1] << 8:
                self.log("bad frame " + frame.hex())
                self.bad_frame()
                continue
            self.command(frame[self.HEAD], frame[self.HEAD + 1:-2])

    def reply(self, data):
        frame = bytes([self.SYNC] + ([3] if self.HEAD == 3 else []) + [len(data) + self.HEAD + 2]) + bytes(data)
        crc = crc16(frame)
        self.write(frame + bytes([crc & 0xFF, crc >> 8]))


class CCNET(FramedValidator):
    SYNC, HEAD = 0x02, 3
    TABLE = [10, 50, 100, 200, 500, 1000, 2000, 5000]
    ACK, NAK, ILLEGAL = [0x00], [0xFF], [0x30]

    def __init__(self, *args):
        super().__init__(*args)
        self.escrow_on = True
        self.told = False           # stacked/returned was told; it stays until the controller's ACK

    def bad_frame(self):
        self.reply(self.NAK)

    def status(self):
        if self.cassette_out:
            return [0x42]
        bill = self.bill or 0
        return {"powerup": [0x10], "init": [0x13], "ready": [0x14] if self.enabled else [0x19],
                "accepting": [0x15], "escrow": [0x80, bill], "stacking": [0x17],
                "stacked": [0x81, bill], "returning": [0x18], "returned": [0x82, bill]}[self.state]

    def tick(self):
        if self.state == "accepting" and not self.escrow_on and self.elapsed(0.3):
            self.set("stacking")    # no escrow for this bill type: stacked at once
        super().tick()

    def command(self, cmd, data):
        if cmd == 0x00:
            if self.told:
                self.told = False
                self.set("ready")
        elif cmd == 0x33:
            self.told = self.state in ("stacked", "returned") and not self.cassette_out
            self.reply(self.status())
        elif cmd == 0x30:
            self.reset()
            self.reply(self.ACK)
        elif cmd == 0x34 and len(data) == 6:
            self.enabled, self.escrow_on = any(data[:3]), any(data[3:])
            self.log("enable bill types " + data.hex())
            self.reply(self.ACK)
        elif cmd == 0x35:
            self.reply(self.ACK if self.stack() else self.ILLEGAL)
        elif cmd == 0x36:
            self.reply(self.ACK if self.give_back() else self.ILLEGAL)
        elif cmd == 0x41:
            table = b""
            for i in range(24):
                value = self.TABLE[i] if i < len(self.TABLE) else 0
                power = len(str(value)) - 1 if value else 0
                table += bytes([value // 10 ** power]) + (b"RUS" if value else b"\0\0\0") + bytes([power])
            self.reply(table)
        else:
            self.log(f"illegal command {cmd:#04x}")
            self.reply(self.ILLEGAL)


class ID003(FramedValidator):
    SYNC, HEAD = 0xFC, 2
    TABLE = [10, 50, 100, 200, 500, 1000, 2000, 5000]     # denomination codes 0x61, 0x62, ...
    ACK, INVALID = [0x50], [0x4B]
    vend_valid_acked = False

    def bad_frame(self):
        self.reply([0x4A])

    def status(self):
        if self.cassette_out:
            return [0x44]
        if self.state == "stacked" and self.vend_valid_acked:
            self.set("ready")
            return [0x16]           # told once after the ACK of vend valid
        return {"powerup": [0x40], "init": [0x1B], "ready": [0x11] if self.enabled else [0x1A],
                "accepting": [0x12], "escrow": [0x13, 0x61 + (self.bill or 0)], "stacking": [0x14],
                "stacked": [0x15], "returning": [0x18], "returned": [0x11] if self.enabled else [0x1A]}[self.state]

    def entered(self):
        self.vend_valid_acked = False
        if self.state == "returned":
            self.set("ready")

    def command(self, cmd, data):
        if cmd == 0x11:
            self.reply(self.status())
        elif cmd == 0x50:
            self.log("ACK")
            self.vend_valid_acked = self.state == "stacked"
        elif cmd == 0x40:
            self.reset()
            self.reply(self.ACK)
        elif cmd == 0x41:
            self.reply(self.ACK if self.stack() else self.INVALID)
        elif cmd == 0x43:
            self.reply(self.ACK if self.give_back() else self.INVALID)
        elif cmd == 0xC3 and len(data) == 1:
            self.enabled = data[0] == 0
            self.log("inhibit " + str(data[0]))
            self.reply([0xC3, data[0]])
        else:
            self.log(f"invalid command {cmd:#04x}")
            self.reply(self.INVALID)


class ICT002(Validator):
    TABLE = [50, 100, 500, 1000, 5000]                     # bill types 0x40, 0x41, ...

    def tick(self):
        if self.state == "powerup" and self.elapsed(1.0):
            self.write([0x80, 0x8F])    # repeated until the controller answers 0x02
            self.set("powerup")
        super().tick()

    def entered(self):
        if self.state == "escrow":
            self.write([0x81, 0x40 + self.bill])
        else:
            self.write([0x10] if self.state == "stacked" else [0x11])
            self.set("ready")

    def reset(self):
        super().reset()
        self.enabled = False
        self.set("powerup")

    def feed(self, data):
        for byte in data:
            if byte == 0x02 and self.state == "powerup":
                self.log("power up answered")
                self.set("ready")
            elif byte == 0x02:
                self.stack()
            elif byte == 0x0F:
                self.give_back()
            elif byte == 0x0C:
                self.write([0x24] if self.cassette_out else [0x3E] if self.enabled else [0x5E])
            elif byte in (0x3E, 0x5E):
                self.enabled = byte == 0x3E
                self.log("enable" if self.enabled else "inhibit")
            elif byte == 0x30:
                self.reset()
            else:
                self.log(f"unknown byte {byte:#04x}")


def main():
    protocols = {"ccnet": CCNET, "id003": ID003, "ict002": ICT002}
    parser = argparse.ArgumentParser(description="Bill validator stand-in on a pseudo-terminal")
    parser.add_argument("protocol", choices=protocols)
    parser.add_argument("port", help="path of the pty link, e.g. /tmp/ttyBV")
    parser.add_argument("bills", nargs="*", type=int, help="bills the customer puts in, in roubles")
    parser.add_argument("--delay", type=float, default=1.0, help="seconds between the customer's bills")
    args = parser.parse_args()
    kind = protocols[args.protocol]
    for bill in args.bills:
        if bill not in kind.TABLE:
            parser.error(f"{bill}: not in the validator's table {kind.TABLE}")

    master, _slave = open_pty(args.port)
    validator = kind(master, args.bills, args.delay)
    signal.signal(signal.SIGUSR1, lambda *_: validator.toggle_cassette())
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    validator.log(f"{args.protocol} on {args.port}, bills {args.bills}")
    try:
        while True:
            if select.select([master], [], [], 0.05)[0]:
                validator.feed(os.read(master, 4096))
            validator.tick()
    finally:
        os.remove(args.port)


if __name__ == "__main__":
    main()
