#!/usr/bin/env python3
"""Stand-in for the update server: serves an update feed (/feed.json) and the installer
it offers from a folder. At start it makes its own Ed25519 key pair and signs the file the
way UpdateSignature verifies (minisign, prehashed: BLAKE2b-512 of the file, then the
trusted comment). The file is read again on every download, so changing it after the
start serves a tampered file. Listens on 127.0.0.1 on a free port and prints
"<feed address> <public key, base64>" as the first line.

    python3 stubs/update_server.py FOLDER VERSION FILE
    CYVOBEX_UPDATE_FEED_URL=<feed address> CYVOBEX_UPDATE_PUBLIC_KEY=<public key>
"""
import base64, datetime, hashlib, http.server, json, os, sys, time

# Ed25519 (RFC 8032), signing only.
P = 2**255 - 19
L = 2**252 + 27742317777372353535851937790883648493
D = -121665 * pow(121666, -1, P) % P


def add(a, b):
    x1, y1, z1, t1 = a
    x2, y2, z2, t2 = b
    m, n = (y1 - x1) * (y2 - x2) % P, (y1 + x1) * (y2 + x2) % P
    c, d = 2 * t1 * t2 * D % P, 2 * z1 * z2 % P
    e, f, g, h = n - m, d - c, d + c, n + m
    return e * f % P, g * h % P, f * g % P, e * h % P


def mul(s, q):
    r = (0, 1, 1, 0)
    while s:
        if s & 1:
            r = add(r, q)
        q, s = add(q, q), s >> 1
    return r


def encode(q):
    zi = pow(q[2], -1, P)
    x, y = q[0] * zi % P, q[1] * zi % P
    return (y | (x & 1) << 255).to_bytes(32, "little")


GY = 4 * pow(5, -1, P) % P
GX2 = (GY * GY - 1) * pow(D * GY * GY + 1, -1, P) % P
GX = pow(GX2, (P + 3) // 8, P)
if (GX * GX - GX2) % P:
    GX = GX * pow(2, (P - 1) // 4, P) % P
GX = P - GX if GX & 1 else GX
G = (GX, GY, 1, GX * GY % P)


def h512(data):
    return int.from_bytes(hashlib.sha512(data).digest(), "little")


def sign(seed, message):
    h = hashlib.sha512(seed).digest()
    a = int.from_bytes(h[:32], "little") & ((1 << 254) - 8) | (1 << 254)
    public = encode(mul(a, G))
    r = h512(h[32:] + message) % L
    big_r = encode(mul(r, G))
    s = (r + h512(big_r + public + message) * a) % L
    return big_r + s.to_bytes(32, "little"), public


folder, version, name = sys.argv[1:4]
seed = os.urandom(32)
signature, public = sign(seed, hashlib.blake2b(open(os.path.join(folder, name), "rb").read(), digest_size=64).digest())
comment = f"timestamp:{int(time.time())}\tfile:{name}\tversion:{version}"
key_id = hashlib.sha256(public).digest()[:8]
sig_file = ("untrusted comment: signature from the update stand-in's key\n"
            + base64.b64encode(b"ED" + key_id + signature).decode()
            + "\ntrusted comment: " + comment + "\n"
            + base64.b64encode(sign(seed, signature + comment.encode())[0]).decode() + "\n")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        base = f"http://127.0.0.1:{server.server_port}"
        if self.path == "/feed.json":
            self.answer("application/json", json.dumps({
                "version": version, "url": f"{base}/{name}",
                "signature": base64.b64encode(sig_file.encode()).decode(),
                "published": datetime.date.today().isoformat(), "notes": "Update stand-in."}).encode())
        elif self.path == "/" + name:
            self.answer("application/octet-stream", open(os.path.join(folder, name), "rb").read())
        else:
            self.send_error(404)

    def answer(self, kind, data):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(f"http://127.0.0.1:{server.server_port}/feed.json {base64.b64encode(public).decode()}", flush=True)
server.serve_forever()
