#!/usr/bin/env python3
"""Stand-in for the crash-report server (the crash upload URL), for manual runs.

Usage: python3 stubs/crash_server.py <port> <folder>
Listens on 127.0.0.1:<port>. Accepts multipart/form-data POSTs to any path, stores each part
as <folder>/<request no>-<file name or part name> and answers 200, or 400 when the part named
txt is missing.
"""
import email.parser
import email.policy
import http.server
import itertools
import os
import sys

PORT, DIR = int(sys.argv[1]), sys.argv[2]
os.makedirs(DIR, exist_ok=True)
COUNT = itertools.count(1)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = ("Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")).encode()
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        parts = {}
        for part in (msg.iter_parts() if msg.is_multipart() else []):
            name = part.get_param("name", header="content-disposition")
            parts[name] = (part.get_filename(), part.get_payload(decode=True) or b"")
        code = 200 if "txt" in parts else 400
        if code == 200:
            n = next(COUNT)
            for name, (fname, data) in parts.items():
                with open(os.path.join(DIR, "%d-%s" % (n, os.path.basename(fname or name))), "wb") as f:
                    f.write(data)
        print("POST %s: parts %s -> %d" % (self.path, sorted(parts), code), flush=True)
        self.send_response(code)
        self.send_header("Content-Length", "0")
        self.end_headers()


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
