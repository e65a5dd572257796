#!/usr/bin/env python3
# Stand-in for the portal's launch API: the real portal server can't be had here.
# Run as root: python3 stubs/portal.py TICKETS.json
# TICKETS.json maps each portal host name to its issued tickets, each ticket to its environment
# {"name","address","username","gateway"}. A ticket is good for one launch only.
import http.server, json, os, ssl, subprocess, sys, tempfile

HOSTS = ["app.portal.example", "pilot.portal.example"]
with open(sys.argv[1]) as f: tickets = json.load(f)

# A self-signed certificate for both names, trusted by Mono for the current user, and the names
# pointed at this machine.
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
with tempfile.TemporaryDirectory() as folder:
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=" + HOSTS[0],
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS), "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True)
    context.load_cert_chain(cert, key)
line = "127.0.0.1 " + " ".join(HOSTS)
with open("/etc/hosts", "r+") as f:
    text = f.read()
    if line not in text.splitlines(): f.write(("" if text.endswith("\n") or not text else "\n") + line + "\n")

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        host = self.headers.get("Host", "").split(":")[0]
        try: ticket = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))["ticket"]
        except (ValueError, KeyError, TypeError): ticket = None
        env = tickets.get(host, {}).pop(ticket, None) if self.path == "/api/launch/consume" and isinstance(ticket, str) else None
        body, status = (json.dumps(env).encode(), 200) if env else (b"", 410)
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print(host, ticket, status, flush=True)

    def log_message(self, *args): pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
