#!/usr/bin/env python3
"""Stand-in for Heirloom's licence server, which can't be had here.

It refuses every activation and every deactivation, as the real server does for a key it
doesn't know. Start it on this machine and point the app at it:
    python3 stubs/license-server.py 8765
    HEIRLOOM_LICENSE_SERVER=http://127.0.0.1:8765/
With port 0 it takes a free port. It prints the port it listens on as its first line.
"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.rstrip("/").endswith("/activate"):
            status, error = 403, "This licence key wasn't accepted."
        else:
            status, error = 404, "This computer has no licence seat to release."
        body = json.dumps({"error": error}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print(server.server_port, flush=True)
server.serve_forever()
