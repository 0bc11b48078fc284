#!/usr/bin/env python3
"""Stand-in for the game's login service (only its guard-ticket request), for manual runs.

Usage: python3 stubs/login_server.py <port> [min_version]
Listens on 127.0.0.1:<port>. Answers each line "GUARD <version> <variant>" with
"0 <ttl> <fresh random ticket>", or with "3 <reason>" when <version> is below min_version
(dotted numbers, compared part by part). Other lines get no answer.
"""
import secrets
import socketserver
import sys

PORT = int(sys.argv[1])
MIN = sys.argv[2] if len(sys.argv) > 2 else "0"
TTL = 300


def ver(v):
    try:
        return tuple(int(x) for x in v.split("."))
    except ValueError:
        return ()


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            p = raw.decode("ascii", "replace").split()
            if len(p) != 3 or p[0] != "GUARD":
                continue
            if ver(p[1]) < ver(MIN):
                ans = "3 Launcherversion %s zu alt, mindestens %s" % (p[1], MIN)
            else:
                ans = "0 %d %s" % (TTL, secrets.token_hex(16))
            print("%s -> %s" % (raw.decode("ascii", "replace").strip(), ans), flush=True)
            self.wfile.write((ans + "\n").encode("ascii"))


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler) as srv:
    print("login stand-in on 127.0.0.1:%d, min version %s" % (PORT, MIN), flush=True)
    srv.serve_forever()
