#!/usr/bin/env python3
"""Stand-in for the vendor's licence server (ZalvoTro:LicenseUrl).

It always refuses: every POST is answered with a refusal in the shape that
LicenseCheck.FetchAsync reads ({"status", "title", "detail"}), so the server
stops at its licence check. It gives no licence, to anyone.

    python3 stubs/license-server.py [port]      (default 8081, on 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        asked = json.loads(self.rfile.read(length) or b"{}")
        body = json.dumps({
            "status": "Refused",
            "title": "No license",
            "detail": f"this licence server gives no license (client {asked.get('client', '')!r})",
        }).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
