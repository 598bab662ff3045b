#!/usr/bin/env python3
"""Stand-in for the RFC 3161 timestamp server (SignOptions.TsaUrl, tsa.certum.pl) on this machine.

Answers each POST of an application/timestamp-query with `openssl ts -reply`, signed by a TSA key and
certificate that it makes itself at start in its own folder. Point the program at it with EVRIZA_TSA.
Usage: tsa.py PORT [FOLDER]   (listens on 127.0.0.1:PORT; prints "ready" when it listens)
"""
import http.server, os, subprocess, sys, tempfile

poort = int(sys.argv[1])
map_ = sys.argv[2] if len(sys.argv) > 2 else tempfile.mkdtemp(prefix="tsa-")
os.makedirs(map_, exist_ok=True)
cnf = os.path.join(map_, "tsa.cnf")
sleutel, cert = os.path.join(map_, "tsa.key"), os.path.join(map_, "tsa.crt")

with open(cnf, "w") as f:
    f.write(f"""[req]
distinguished_name = dn
prompt = no
[dn]
CN = Stand-in TSA
[ext]
basicConstraints = CA:false
keyUsage = critical, digitalSignature
extendedKeyUsage = critical, timeStamping
[tsa]
default_tsa = tsa_config
[tsa_config]
dir = {map_}
serial = {map_}/serial
signer_cert = {cert}
signer_key = {sleutel}
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha256, sha384, sha512
accuracy = secs:1
ess_cert_id_alg = sha256
""")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", sleutel,
                    "-out", cert, "-config", cnf, "-extensions", "ext"], check=True, capture_output=True)
    with open(os.path.join(map_, "serial"), "w") as f:
        f.write("01\n")


class Tsa(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        vraag = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        pad = os.path.join(map_, "vraag.tsq")
        with open(pad, "wb") as f:
            f.write(vraag)
        r = subprocess.run(["openssl", "ts", "-reply", "-config", cnf, "-queryfile", pad], capture_output=True)
        if r.returncode != 0:
            self.send_error(400, r.stderr.decode(errors="replace")[:200])
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(r.stdout)))
        self.end_headers()
        self.wfile.write(r.stdout)

    def log_message(self, *a):
        pass


server = http.server.HTTPServer(("127.0.0.1", poort), Tsa)
print("ready", flush=True)
server.serve_forever()
