#!/usr/bin/env python3
"""Stand-in for the vendor's licence server, for running and testing the installer here.

It refuses every licence: /activate answers 403 and makes no lease, key or download token,
and /download refuses, since no token is ever issued. Licence requests are kept in memory
and are never approved. Listens on 127.0.0.1 at the port given: licence_server.py PORT
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

requests = {}  # request id -> ticket


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.startswith("/download"):
            self.answer(403, {"error": "no download without a licence"})
        else:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            body = {}
        if self.path == "/activate":
            self.answer(403, {"error": "licence refused"})
        elif self.path == "/request":
            rid = len(requests) + 1
            requests[rid] = str(body.get("ticket", ""))
            self.answer(200, {"request_id": rid})
        elif self.path == "/request/status":
            rid = str(body.get("id", ""))
            if rid.isdigit() and int(rid) in requests and requests[int(rid)] == str(body.get("ticket", "")):
                self.answer(200, {"status": "rejected"})
            else:
                self.answer(404, {"error": "not found"})
        else:
            self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
