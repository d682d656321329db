#!/usr/bin/env python3
"""Stand-in for the maker's home site (version file and error reports), for runs and tests.

Usage: home_server.py PORT VERSION REPORT_DIR
Binds 127.0.0.1:PORT.
  GET  .../version.json  -> {"version": "VERSION"}
  POST .../report        (multipart/form-data) -> each report is kept in its own folder
       REPORT_DIR/<time>-<n>/: every field as <name>.txt, every file under files/; answers 200.
"""
import email.parser
import email.policy
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, version, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]
count = 0


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.path.split("?")[0].endswith("version.json"):
            return self.answer(404, b"not found")
        self.answer(200, json.dumps({"version": version}).encode(), "application/json")

    def do_POST(self):
        global count
        if not self.path.split("?")[0].endswith("report"):
            return self.answer(404, b"not found")
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = "Content-Type: " + self.headers.get("Content-Type", "") + "\r\n\r\n"
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head.encode() + data)
        if not msg.is_multipart():
            return self.answer(400, b"multipart/form-data expected")
        count += 1
        where = os.path.join(folder, time.strftime("%Y%m%d-%H%M%S") + "-%d" % count)
        os.makedirs(os.path.join(where, "files"))
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            fname = part.get_filename()
            content = part.get_payload(decode=True) or b""
            if fname:
                path = os.path.join(where, "files", os.path.basename(fname))
            else:
                path = os.path.join(where, os.path.basename(name or "field") + ".txt")
            with open(path, "wb") as f:
                f.write(content)
        print("report kept in", where, flush=True)
        self.answer(200, b"ok")

    def answer(self, code, body, ctype="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


os.makedirs(folder, exist_ok=True)
print("home stand-in on http://127.0.0.1:%d/ serving version %s" % (port, version), flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
