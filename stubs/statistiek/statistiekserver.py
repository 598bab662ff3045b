#!/usr/bin/env python3
"""Stand-in for the statistics server (Telemetrie.Stuur, pdfcreator.example/wp-json/funnel/v1/gebruik).

Records each form it receives as one JSON line ({"pad": ..., "velden": {...}}) in FILE and answers ok.
Point the program at it with EVRIZA_DROP_TELEMETRIE=http://127.0.0.1:PORT.
Usage: statistiekserver.py PORT FILE   (PORT 0 picks a free one; prints "ready PORT" when it listens)
"""
import http.server, json, sys, threading, urllib.parse

poort = int(sys.argv[1]) if len(sys.argv) > 1 else 0
bestand = sys.argv[2] if len(sys.argv) > 2 else "statistiek.jsonl"
slot = threading.Lock()


class Ontvanger(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        if url.path != "/wp-json/funnel/v1/gebruik":
            self.send_error(404)
            return
        lengte = int(self.headers.get("Content-Length") or 0)
        velden = {k: v[-1] for k, v in urllib.parse.parse_qs(self.rfile.read(lengte).decode(), keep_blank_values=True).items()}
        with slot, open(bestand, "a", encoding="utf-8") as f:
            f.write(json.dumps({"pad": url.path, "velden": velden}) + "\n")
        lichaam = b'{"ok":true}'
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(lichaam)))
        self.end_headers()
        self.wfile.write(lichaam)

    def log_message(self, fmt, *args):
        sys.stderr.write("statistiekserver: " + (fmt % args) + "\n")


server = http.server.ThreadingHTTPServer(("127.0.0.1", poort), Ontvanger)
print("ready", server.server_address[1], flush=True)
server.serve_forever()
