#!/usr/bin/env python3
"""Stand-in for the licence backend that LicenseCheckClient asks (the Supabase RPC
POST {base}/rest/v1/rpc/offline_license_check). It always refuses: every well-formed
request gets {"status": "revoked"} (or "unknown" when given as the argument), never "ok".
Listens on 127.0.0.1 on a free port and prints its base address as the first line.

    python3 stubs/licence_backend.py [revoked|unknown]
    CYVOBEX_LICENSE_URL=<printed address>   (points a Debug build's licence check at it)
"""
import http.server, json, sys

STATUS = sys.argv[1] if len(sys.argv) > 1 else "revoked"
if STATUS not in ("revoked", "unknown"):
    sys.exit("this stand-in only refuses: revoked or unknown")
FIELDS = ("p_product_slug", "p_code", "p_hwid", "p_platform")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        except ValueError:
            body = None
        if self.path != "/rest/v1/rpc/offline_license_check":
            self.answer(404, {"message": "no such function"})
        elif not isinstance(body, dict) or any(not isinstance(body.get(f), str) for f in FIELDS):
            self.answer(400, {"message": "missing parameters"})
        else:
            self.answer(200, {"status": STATUS})

    def answer(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(f"http://127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
