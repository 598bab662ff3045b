#!/usr/bin/env python3
"""Stand-in for the licence server (CloudLicentie, licenties.example/wp-json/cloud/v1/) on this machine.

Refuses every key and every seat (check: valid=false; register-or-check-seat and release-seat: ok=false),
answers the version call with status "ok" (newest = the version asked, or --nieuwste) and the trial-status
call with the server time and nothing revoked. Point the program at it with
EVRIZA_DROP_LICENTIESERVER=http://127.0.0.1:PORT.
Usage: licentieserver.py PORT [--nieuwste VERSION]   (PORT 0 picks a free one; prints "ready PORT" when it listens)
"""
import datetime, http.server, json, sys, urllib.parse

poort = int(sys.argv[1]) if len(sys.argv) > 1 else 0
nieuwste = sys.argv[sys.argv.index("--nieuwste") + 1] if "--nieuwste" in sys.argv else ""


def antwoord(pad, vraag):
    if pad == "check":
        return {"valid": False, "reason": "invalid_key"}
    if pad in ("register-or-check-seat", "release-seat"):
        return {"ok": False, "reason": "invalid_key"}
    if pad == "versie":
        return {"app": vraag.get("app", ""), "status": "ok", "newest": nieuwste or vraag.get("versie", ""), "message": ""}
    if pad == "demo-status":
        return {"now": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"), "revoked": []}
    return None


class Vrager(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        voor = "/wp-json/cloud/v1/"
        vraag = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query).items()}
        uit = antwoord(url.path[len(voor):], vraag) if url.path.startswith(voor) else None
        lichaam = json.dumps(uit if uit is not None else {"code": "rest_no_route"}).encode()
        self.send_response(200 if uit is not None else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(lichaam)))
        self.end_headers()
        self.wfile.write(lichaam)

    def log_message(self, fmt, *args):
        sys.stderr.write("licentieserver: " + (fmt % args) + "\n")


server = http.server.ThreadingHTTPServer(("127.0.0.1", poort), Vrager)
print("ready", server.server_address[1], flush=True)
server.serve_forever()
