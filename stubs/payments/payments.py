#!/usr/bin/env python3
"""Stand-in for the payment server that ServicePos1C asks before and after each card operation.

Serves SendRpc's POSTs on 127.0.0.1 (the program finds it through MILALIN_PAYMENTS_URL, e.g.
http://127.0.0.1:4201/api/payment/v1/). Each request must carry Basic authorisation with the ArmId
and password given here; others get an error object. extposcheck answers the fee of the amount at
--fee-rate percent, extposauth records the terminal's result and answers the text for the receipt,
extposincass records the encashment. Every request it is told is appended to --journal.
"""
import argparse
import base64
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

AUTH_ERROR = {"code": 401, "message": "Неверный идентификатор АРМ или пароль"}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=4201)
    parser.add_argument("--arm-id", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--fee-rate", type=float, default=0, help="fee, percent of the amount")
    parser.add_argument("--journal", default="payments.jsonl")
    args = parser.parse_args()
    expected = "Basic " + base64.b64encode(f"{args.arm_id}:{args.password}".encode()).decode()

    def extposcheck(request):
        return {"requiredfee": round(float(request.get("amount") or 0) * args.fee_rate / 100, 2)}

    def extposauth(request):
        pos = request.get("pos_result") or {}
        status = "Одобрено" if pos.get("result") else "Отказ: " + str(pos.get("message") or "")
        return {"printcheck": f"Операция: {request.get('opertype')}\nСумма: {request.get('amount')} руб.\n"
                              f"Комиссия: {request.get('fee')} руб.\nРезультат терминала: {status}"}

    def extposincass(request):
        return {}

    methods = {"extposcheck": extposcheck, "extposauth": extposauth, "extposincass": extposincass}

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            method = self.path.rstrip("/").rsplit("/", 1)[-1]
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            if self.headers.get("Authorization") != expected:
                reply = {"error": AUTH_ERROR}
            elif method not in methods:
                reply = {"error": {"code": -32601, "message": "Method not found"}}
            else:
                reply = {"result": methods[method](request)}
                with open(args.journal, "a", encoding="utf-8") as journal:
                    journal.write(json.dumps({"method": method, "request": request, "reply": reply},
                                             ensure_ascii=False) + "\n")
            body = json.dumps(reply, ensure_ascii=False).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *args):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
