#!/usr/bin/env python3
"""Stand-in for the kiosk browser's native-messaging side.

Starts the program given after "--", sends it each JSON request read from stdin (one per line)
framed as a 32-bit little-endian length and UTF-8 JSON, and prints every framed message that
the program writes back (replies and its own requests) as one JSON line. When stdin ends it
waits --hold seconds, closes the program's stdin and waits for it to exit.
"""
import argparse
import struct
import subprocess
import sys
import threading
import time


def read_messages(stream):
    while True:
        header = stream.read(4)
        if len(header) < 4:
            return
        (length,) = struct.unpack("<I", header)
        body = stream.read(length)
        print(body.decode("utf-8"), flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--hold", type=float, default=0, help="seconds to keep the pipe open after the last request")
    parser.add_argument("command", nargs="+", help="the program to start, after --")
    args = parser.parse_args()

    program = subprocess.Popen(args.command, stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    reader = threading.Thread(target=read_messages, args=(program.stdout,))
    reader.start()
    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        if line.startswith("#sleep "):
            time.sleep(float(line.split()[1]))
            continue
        data = line.encode("utf-8")
        program.stdin.write(struct.pack("<I", len(data)) + data)
        program.stdin.flush()
    time.sleep(args.hold)
    program.stdin.close()
    reader.join()
    sys.exit(program.wait())


if __name__ == "__main__":
    main()
