#!/usr/bin/env python3
"""Stand-in for a UCS card terminal, as CPOSUCS (EvleLia/POS/CPOSUCS.cs) talks to it.

Each message is a 2-character command, the 10-digit terminal id, the body length in 2 hex
digits and the body, in code page 1251. Over TCP/IP (--port, on 127.0.0.1) messages go as they
are; over a pseudo-terminal (--pty, the COM port in the settings) each one is a session:
ENQ, ACK, DLE STX body DLE ETX LRC, ACK, EOT.

Commands: login 30 (answer 31 with the status), sale 10 and credit 14 (progress 50, 5M, 52,
53, then 60 and the slip as 32 lines), reversal 1A (full: urn and amount; partial: urn, the
original amount and the amount that stays), transaction details 20 (60 and a slip copy, or 54),
incass 21 (22 and the slip; a new batch starts), report 25 (2 short, 3 full). The terminal keeps
its batch and a journal of operations (--journal, one JSON line each; stdout without it). A card
is declined, with error 5X 51, when the amount is over --decline-over roubles; --status 1 asks
for an incass at login, --status 2 reports no paper; --hang-up CMD gives no answer to that command
(over TCP/IP the connection is closed).
"""
import argparse
import datetime
import json
import os
import select
import socket
import sys
import threading

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "serial"))
from ptylink import open_pty  # noqa: E402

ENC = "cp1251"
STX, ETX, EOT, ENQ, ACK, DLE, NAK = 0x02, 0x03, 0x04, 0x05, 0x06, 0x10, 0x15
ESC = "\x1b"
OPER_NAMES = {"1": "ОПЛАТА", "3": "ВОЗВРАТ", "2": "ОТМЕНА"}


class Terminal:
    def __init__(self, args):
        self.tid = args.tid
        self.merchant = args.merchant
        self.limit = None if args.decline_over is None else round(args.decline_over * 100)
        self.status = args.status
        self.hang_up = args.hang_up or []
        self.journal = open(args.journal, "a", encoding="utf-8") if args.journal else sys.stdout
        self.lock = threading.Lock()
        self.batch = []
        self.number = 0

    def log(self, **entry):
        entry["time"] = datetime.datetime.now().isoformat(timespec="seconds")
        self.journal.write(json.dumps(entry, ensure_ascii=False) + "\n")
        self.journal.flush()

    def msg(self, command, data=""):
        return "%s%010d%02X%s" % (command, int(self.tid), len(data), data)

    def handle(self, message):
        command, data = message[:2], message[14:14 + int(message[12:14], 16)]
        with self.lock:
            if command in self.hang_up:
                self.log(op="НЕТ ОТВЕТА", command=command)
                return None
            if command == "30":
                return [self.msg("31", "0%d" % self.status)]
            if command in ("10", "14"):
                return self.auth("1" if command == "10" else "3", int(data))
            if command == "1A":
                return self.reversal(data[:12], [int(data[i:i + 12]) for i in range(12, len(data), 12)])
            if command == "20":
                op = self.find(data)
                if op is None:
                    return [self.msg("54")]
                return [self.answer(op, op["left"])] + self.slip(self.receipt(op, "КОПИЯ"))
            if command == "21":
                return self.incass()
            if command == "25":
                return self.slip(self.report(data == "3"))
            return [self.msg("5X", "Y1")]

    def find(self, urn):
        for op in self.batch:
            if op["urn"] == urn and op["code"] == "00" and op["left"] > 0:
                return op
        return None

    def auth(self, oper, amount):
        self.number += 1
        now = datetime.datetime.now().replace(microsecond=0)
        op = {"number": self.number, "oper": oper, "amount": amount, "left": amount, "time": now,
              "urn": "%d%03d%02d%06d" % (now.year % 10, now.timetuple().tm_yday, now.hour, self.number),
              "pan": "************%04d" % (self.number * 7919 % 10000),
              "authcode": "%06d" % ((self.number * 104729 + amount) % 1000000), "code": "00"}
        progress = [self.msg("50"), self.msg("5M", "Карта прочитана"), self.msg("52"), self.msg("53")]
        if self.limit is not None and amount > self.limit:
            op["code"] = "51"
        self.batch.append(op)
        self.log(op=OPER_NAMES[oper], number=op["number"], urn=op["urn"], amount=amount, code=op["code"])
        if op["code"] != "00":
            return progress + [self.msg("5X", op["code"])]
        receipt = self.receipt(op, "")
        return progress + [self.answer(op, amount)] + self.slip(receipt, receipt)

    def reversal(self, urn, amounts):
        op = self.find(urn)
        if op is None:
            return [self.msg("54")]
        if len(amounts) == 1 and amounts[0] == op["left"]:
            left = 0
        elif len(amounts) == 2 and amounts[0] == op["left"] and 0 < amounts[1] < op["left"]:
            left = amounts[1]
        else:
            return [self.msg("5X", "13")]
        reversed_amount, op["left"] = op["left"] - left, left
        self.log(op="ОТМЕНА", number=op["number"], urn=urn, amount=reversed_amount, left=left)
        receipt = self.receipt(dict(op, oper="2", amount=reversed_amount), "")
        return [self.msg("53"), self.answer(dict(op, oper="2"), reversed_amount)] + self.slip(receipt, receipt)

    def incass(self):
        lines = ["ИНКАССАЦИЯ", "ТЕРМИНАЛ T %s" % self.tid] + self.totals()
        self.log(op="ИНКАССАЦИЯ", operations=len(self.batch))
        self.batch = []
        return [self.msg("22")] + self.slip(lines)

    def totals(self):
        lines = []
        for oper in ("1", "3"):
            ops = [op for op in self.batch if op["oper"] == oper and op["code"] == "00" and op["left"] > 0]
            lines.append("%s: %d на %.2f" % (OPER_NAMES[oper], len(ops), sum(op["left"] for op in ops) / 100))
        return lines

    def report(self, full):
        lines = ["ПОЛНЫЙ ОТЧЕТ" if full else "КРАТКИЙ ОТЧЕТ", "ТЕРМИНАЛ T %s" % self.tid]
        if full:
            for op in self.batch:
                status = op["code"] if op["code"] != "00" else ("01" if op["left"] > 0 else "00")
                lines += ["%06d %s %s %s" % (op["number"], op["time"].strftime("%d.%m.%y %H:%M:%S"), status,
                                             OPER_NAMES[op["oper"]]),
                          "Карта: %s" % op["pan"], "Сумма: %.2f" % (op["left"] / 100)]
        return lines + self.totals()

    def answer(self, op, amount):
        data = "%s%012d643%s%015d%s%s" % (op["oper"], amount, op["time"].strftime("%Y%m%d%H%M%S"),
                                          int(self.merchant), op["urn"], op["code"])
        return self.msg("60", data + ESC.join([op["authcode"], op["pan"], "VISA", "ОДОБРЕНО"]))

    def receipt(self, op, title):
        lines = ['ООО "ТЕСТ-КИОСК"', "г. Москва, ул. Примерная, д. 1", "тел. 8-800-000-00-00",
                 "ТЕРМИНАЛ T %s" % self.tid, OPER_NAMES[op["oper"]], op["time"].strftime("%d.%m.%y %H:%M:%S"),
                 "Карта: %s" % op["pan"], "Сумма: %.2f руб." % (op["amount"] / 100),
                 "Код авторизации: %s" % op["authcode"], "URN: %s" % op["urn"], "ОДОБРЕНО"]
        return lines + ([title] if title else [])

    def slip(self, *receipts):
        out = []
        for i, lines in enumerate(receipts):
            if i > 0:
                out.append(self.msg("32", "0\r"))
            out += [self.msg("32", "0" + line) for line in lines]
        out[-1] = self.msg("32", "1" + out[-1][15:])
        return out


def serve_tcp(terminal, port):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(5)
    return server


def tcp_loop(terminal, server):
    while True:
        conn, _ = server.accept()
        threading.Thread(target=tcp_session, args=(terminal, conn), daemon=True).start()


def tcp_session(terminal, conn):
    buf = ""
    with conn:
        try:
            while True:
                chunk = conn.recv(1024)
                if not chunk:
                    return
                buf += chunk.decode(ENC)
                while len(buf) >= 14 and len(buf) >= 14 + int(buf[12:14], 16):
                    size = 14 + int(buf[12:14], 16)
                    message, buf = buf[:size], buf[size:]
                    replies = terminal.handle(message)
                    if replies is None:
                        return
                    for reply in replies:
                        conn.sendall(reply.encode(ENC))
        except OSError:
            return


def read_byte(fd, timeout=None):
    ready, _, _ = select.select([fd], [], [], timeout)
    return os.read(fd, 1)[0] if ready else None


def read_frame(fd):
    """Reads DLE STX body DLE ETX LRC after our ACK; a bad LRC is answered with NAK and read again."""
    for _ in range(3):
        b = None
        while b != DLE:
            b = read_byte(fd, 5)
            if b is None or b == EOT:
                return None
        if read_byte(fd, 1) != STX:
            continue
        body = bytearray()
        while (b := read_byte(fd, 1)) not in (DLE, None):
            body.append(b)
        if b is None or read_byte(fd, 1) != ETX:
            return None
        lrc = 0
        for c in body:
            lrc ^= c
        if read_byte(fd, 1) == lrc:
            os.write(fd, bytes([ACK]))
            return body.decode(ENC)
        os.write(fd, bytes([NAK]))
    return None


def wait_reply(fd):
    while True:
        b = read_byte(fd, 2)
        if b in (ACK, NAK, ENQ, None):
            return b


def send_frame(fd, message):
    body = message.encode(ENC)
    lrc = 0
    for c in body:
        lrc ^= c
    for _ in range(3):
        os.write(fd, bytes([ENQ]))
        b = wait_reply(fd)
        if b == ACK:
            break
        if b == ENQ:
            return False
    else:
        return False
    for _ in range(3):
        os.write(fd, bytes([DLE, STX]) + body + bytes([DLE, ETX, lrc]))
        if wait_reply(fd) == ACK:
            os.write(fd, bytes([EOT]))
            return True
    return False


def pty_loop(terminal, fd):
    while True:
        if read_byte(fd) != ENQ:
            continue
        os.write(fd, bytes([ACK]))
        message = read_frame(fd)
        if message is None:
            continue
        for reply in terminal.handle(message) or []:
            if not send_frame(fd, reply):
                break


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, help="TCP port on 127.0.0.1 (4001 in the settings' default)")
    parser.add_argument("--pty", help="path of the pseudo-terminal link, e.g. /tmp/ttyPOS")
    parser.add_argument("--tid", default="12345678", help="terminal id, 8 digits")
    parser.add_argument("--merchant", default="1234567890", help="merchant id")
    parser.add_argument("--decline-over", type=float, help="decline amounts over this many roubles")
    parser.add_argument("--status", type=int, default=0, choices=(0, 1, 2), help="login status")
    parser.add_argument("--hang-up", action="append", help="command given no answer, e.g. 10 (sale)")
    parser.add_argument("--journal", help="file the journal is appended to")
    args = parser.parse_args()
    terminal = Terminal(args)
    threads = []
    if args.port:
        threads.append(threading.Thread(target=tcp_loop, args=(terminal, serve_tcp(terminal, args.port)), daemon=True))
    if args.pty:
        master, _slave = open_pty(args.pty)
        threads.append(threading.Thread(target=pty_loop, args=(terminal, master), daemon=True))
    for t in threads:
        t.start()
    print("ready", flush=True)
    for t in threads:
        t.join()


if __name__ == "__main__":
    main()
