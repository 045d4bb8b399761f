#!/usr/bin/env python3
"""Stand-in for a DualConnector card terminal (mtsverifone), as CPOSDualConnector
(EvleLia/POS/CPOSDualConnector.cs) talks to it on a COM port, and for its bank's host.

The terminal runs on a pseudo-terminal (--pty, the COM port in the settings). Each frame is STX,
the body length (2 bytes, low first), the fields (key, 2-byte length, code page 1251 text) and a
CRC-16 (polynomial 0x8005, high byte first); every frame is acknowledged with ACK.

It answers test connection 26, sale 1, credit 29, reversal 4 (by reference number), reversal of
the last operation 53, incass 59 (a new batch starts) and extended 63 with short report 20, full
report 21 and slip copy 22. A card operation asks the bank's host through the program: extended
16 opens a connection to the host (a listener of this stand-in on 127.0.0.1:--host-port), 17
sends the request and polls for the answer, 16 closes it. The host declines sales over
--decline-over roubles. Operations go to the journal (--journal, one JSON line each; stdout
without it).
"""
import argparse
import datetime
import json
import os
import select
import socket
import sys
import threading
import time

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "serial"))
from ptylink import open_pty  # noqa: E402

ENC = "cp1251"
STX, ACK, NAK = 0x02, 0x06, 0x15
AMOUNT, CURRENCY, HOST_TIME, PAN, AUTH_CODE, RRN, RESPONSE, TEXT, TERM_TIME = 0x00, 0x04, 0x06, 0x0A, 0x0D, 0x0E, 0x0F, 0x13, 0x15
OPERATION, TID, MERCHANT, STATUS, MODE, MODE2, RESULT, FILE_DATA, RECEIPT = 0x19, 0x1B, 0x1C, 0x27, 0x40, 0x41, 0x43, 0x46, 0x5A
NAMES = {1: "ОПЛАТА", 29: "ВОЗВРАТ", 4: "ОТМЕНА", 53: "ОТМЕНА"}


def crc16(data):
    d = 0
    for c in data:
        for j in range(8):
            top = (d >> 15) & 1
            d = (d << 1) & 0xFFFF
            if top ^ ((c >> (7 - j)) & 1):
                d ^= 0x8005
    return d


def read_byte(fd, timeout):
    ready, _, _ = select.select([fd], [], [], timeout)
    return os.read(fd, 1)[0] if ready else None


def read_exact(fd, n):
    data = b""
    while len(data) < n:
        ready, _, _ = select.select([fd], [], [], 1)
        if not ready:
            return None
        data += os.read(fd, n - len(data))
    return data


class Host:
    """The bank's host: authorises each request line "oper amount pan" with "code authcode rrn"."""

    def __init__(self, port, limit):
        self.limit, self.rrn = limit, 0
        self.server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        self.server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.server.bind(("127.0.0.1", port))
        self.server.listen(5)
        threading.Thread(target=self.serve, daemon=True).start()

    def serve(self):
        while True:
            conn, _ = self.server.accept()
            with conn:
                request = conn.makefile("r", encoding=ENC).readline().split()
                oper, amount = int(request[0]), int(request[1])
                self.rrn += 1
                code = "51" if oper == 1 and self.limit is not None and amount > self.limit else "00"
                conn.sendall(("%s %06d %012d\n" % (code, (self.rrn * 104729 + amount) % 1000000, 500000 + self.rrn)).encode(ENC))


class Terminal:
    def __init__(self, args, fd):
        self.fd, self.args = fd, args
        self.batch, self.last_receipt, self.number = [], "", 0
        self.journal = open(args.journal, "a", encoding="utf-8") if args.journal else sys.stdout

    def log(self, **entry):
        entry["time"] = datetime.datetime.now().isoformat(timespec="seconds")
        self.journal.write(json.dumps(entry, ensure_ascii=False) + "\n")
        self.journal.flush()

    # --- frames -------------------------------------------------------------------------------
    def read(self, timeout=None):
        b = None
        while b != STX:
            b = read_byte(self.fd, timeout)
            if b is None:
                return None
        head = read_exact(self.fd, 2)
        if head is None:
            return None
        length = head[0] + (head[1] << 8)
        rest = read_exact(self.fd, length + 2)
        if rest is None:
            return None
        body, crc = rest[:length], rest[length:]
        if crc16(bytes([STX]) + head + body) != (crc[0] << 8) + crc[1]:
            os.write(self.fd, bytes([NAK]))
            return None
        os.write(self.fd, bytes([ACK]))
        fields, i = {}, 0
        while i < length:
            size = body[i + 1] + (body[i + 2] << 8)
            fields[body[i]] = body[i + 3:i + 3 + size].decode(ENC, errors="replace")
            i += 3 + size
        return fields

    def write(self, fields):
        body = b"".join(bytes([k, len(v.encode(ENC)) & 0xFF, len(v.encode(ENC)) >> 8]) + v.encode(ENC)
                        for k, v in ((k, str(v)) for k, v in fields.items()))
        frame = bytes([STX, len(body) & 0xFF, len(body) >> 8]) + body
        crc = crc16(frame)
        for _ in range(3):
            os.write(self.fd, frame + bytes([crc >> 8, crc & 0xFF]))
            if read_byte(self.fd, 10) == ACK:
                return True
        return False

    def extended(self, mode2, mode, fields=None):
        self.write({OPERATION: 63, MODE2: mode2, MODE: mode, **(fields or {})})
        return self.read(10) or {}

    # --- the host through the program ---------------------------------------------------------
    def ask_host(self, line):
        if self.extended(16, 1, {FILE_DATA: "127.0.0.1;%d" % self.args.host_port}).get(RESULT) != "0":
            return None
        answer = ""
        if self.extended(17, 0, {FILE_DATA: line + "\n"}).get(RESULT) == "0":
            for _ in range(100):
                reply = self.extended(17, 1)
                if reply.get(RESULT) == "0":
                    answer += reply.get(FILE_DATA, "")
                    if answer.endswith("\n"):
                        break
                else:
                    time.sleep(0.05)
        self.extended(16, 0)
        return answer.split() or None

    # --- operations ---------------------------------------------------------------------------
    def base(self, oper, status, fields):
        # Every answer carries the terminal's date and time
        return {OPERATION: oper, STATUS: status, TID: self.args.tid, MERCHANT: self.args.merchant,
                TERM_TIME: datetime.datetime.now().strftime("%Y%m%d%H%M%S"), **fields}

    def receipts(self, *texts):
        self.last_receipt = "".join("0xDF^%d^%s~" % (i + 1, t.replace("\n", "\r\n")) for i, t in enumerate(texts))
        return self.last_receipt

    def auth(self, oper, amount, op=None):
        now = datetime.datetime.now()
        if op is None:
            self.number += 1
            op = {"number": self.number, "pan": "************%04d" % (self.number * 7919 % 10000), "left": amount}
        answer = self.ask_host("%d %d %s" % (oper, amount, op["pan"]))
        if answer is None:
            return self.base(oper, 0, {TEXT: "Нет ответа хоста"})
        code, authcode, rrn = answer
        self.log(op=NAMES[oper], amount=amount, code=code, rrn=rrn)
        packet = self.base(oper, 1 if code == "00" else 0, {
            AMOUNT: amount, CURRENCY: "643", PAN: op["pan"], AUTH_CODE: authcode, RRN: rrn, RESPONSE: code,
            TEXT: "ОДОБРЕНО" if code == "00" else "ОТКАЗАНО", HOST_TIME: now.strftime("%Y%m%d%H%M%S")})
        if code != "00":
            return packet
        if oper in (1, 29):
            op.update(oper=oper, amount=amount, rrn=rrn, time=now)
            self.batch.append(op)
        else:
            op["left"] -= amount
        slip = "%s\nТерминал %s\nКарта: %s\nСумма: %.2f\nКод авторизации: %s\nRRN: %s\nОДОБРЕНО" % (
            NAMES[oper], self.args.tid, op["pan"], amount / 100, authcode, rrn)
        packet[RECEIPT] = self.receipts(slip, slip + "\nКОПИЯ")
        return packet

    def reversal(self, oper, amount, rrn):
        ops = [op for op in self.batch if op["left"] > 0 and (rrn is None or op["rrn"] == rrn)]
        if not ops:
            return self.base(oper, 0, {TEXT: "Операция не найдена"})
        op = ops[-1]
        if amount == 0:
            amount = op["left"]
        if amount > op["left"]:
            return self.base(oper, 0, {TEXT: "Сумма больше суммы операции"})
        return self.auth(oper, amount, op)

    def report(self, full):
        lines = ["ПОЛНЫЙ ОТЧЕТ" if full else "КРАТКИЙ ОТЧЕТ", "Терминал %s" % self.args.tid]
        if full:
            lines += ["%d %s %s %.2f" % (op["number"], NAMES[op["oper"]], op["rrn"], op["left"] / 100) for op in self.batch]
        for oper in (1, 29):
            ops = [op for op in self.batch if op["oper"] == oper and op["left"] > 0]
            lines.append("%s: %d на %.2f" % (NAMES[oper], len(ops), sum(op["left"] for op in ops) / 100))
        return "\n".join(lines)

    def handle(self, req):
        oper = int(req.get(OPERATION, "0"))
        amount = int(req.get(AMOUNT) or 0)
        if oper == 26:
            return self.base(26, 1, {TEXT: "OK"})
        if oper in (1, 29):
            return self.auth(oper, amount)
        if oper in (4, 53):
            return self.reversal(oper, amount, req.get(RRN) if oper == 4 else None)
        if oper == 59:
            packet = self.base(59, 1, {TEXT: "Сверка итогов завершена", RECEIPT: self.receipts("СВЕРКА ИТОГОВ\n" + self.report(False))})
            self.log(op="СВЕРКА ИТОГОВ", operations=len(self.batch))
            self.batch = []
            return packet
        if oper == 63 and req.get(MODE2) in ("20", "21", "22"):
            mode2 = int(req[MODE2])
            receipt = self.last_receipt if mode2 == 22 else self.receipts(self.report(mode2 == 21))
            return self.base(63, 1 if receipt else 0, {MODE2: mode2, RECEIPT: receipt})
        return self.base(oper, 0, {TEXT: "Неизвестная операция"})

    def loop(self):
        while True:
            req = self.read()
            if req is not None:
                self.write(self.handle(req))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--pty", required=True, help="path of the pseudo-terminal link, e.g. /tmp/ttyPOS")
    parser.add_argument("--host-port", type=int, required=True, help="TCP port of the bank's host on 127.0.0.1")
    parser.add_argument("--tid", default="10293847", help="terminal id")
    parser.add_argument("--merchant", default="000000123456", help="merchant id")
    parser.add_argument("--decline-over", type=float, help="the host declines sales over this many roubles")
    parser.add_argument("--journal", help="file the journal is appended to")
    args = parser.parse_args()
    Host(args.host_port, None if args.decline_over is None else round(args.decline_over * 100))
    master, _slave = open_pty(args.pty)
    terminal = Terminal(args, master)
    print("ready", flush=True)
    terminal.loop()


if __name__ == "__main__":
    main()
