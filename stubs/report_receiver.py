#!/usr/bin/env python3
"""Stand-in for the maker's error-report server: stores each POST it gets in a folder and answers.

    python3 stubs/report_receiver.py [port] [folder]     (then IZ_REPORT_URL=http://127.0.0.1:port/)
"""
import http.server
import os
import sys
import time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
OUT = sys.argv[2] if len(sys.argv) > 2 else "reports"


class Receiver(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(OUT, exist_ok=True)
        name = os.path.join(OUT, "report-%d.txt" % time.time_ns())
        with open(name, "wb") as f:
            f.write(bytes(self.headers) + body)
        print("report stored:", name, len(body), "bytes", flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(b"ok")


http.server.HTTPServer(("127.0.0.1", PORT), Receiver).serve_forever()
