#!/usr/bin/env python3
"""Stand-in for the launcher's download server, on 127.0.0.1:8080, with Python 3's standard library alone.

GET /boot4.xml serves stubs/boot4.xml; GET /dlls/<Name>_<Version>.dll.gz serves the gzip of <Name>.dll
from the stand-in client's build output; POST /errors saves the error report in stubs/errors/.
"""
import gzip
import os
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer

STUBS = os.path.dirname(os.path.abspath(__file__))
ERRORS = os.path.join(STUBS, "errors")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/boot4.xml":
            with open(os.path.join(STUBS, "boot4.xml"), "rb") as f:
                return self.reply(200, f.read())
        if self.path.startswith("/dlls/") and self.path.endswith(".dll.gz"):
            name = self.path[len("/dlls/"):-len(".dll.gz")].rpartition("_")[0]
            dll = os.path.join(STUBS, "client", name, "bin", "Debug", "net48", name + ".dll")
            if name and os.path.isfile(dll):
                with open(dll, "rb") as f:
                    return self.reply(200, gzip.compress(f.read()))
        self.reply(404, b"")

    def do_POST(self):
        if self.path != "/errors":
            return self.reply(404, b"")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(ERRORS, exist_ok=True)
        fd, path = tempfile.mkstemp(suffix=".txt", dir=ERRORS)
        with os.fdopen(fd, "wb") as f:
            f.write(body)
        print("error report saved to " + path, flush=True)
        self.reply(200, b"")

    def reply(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", 8080), Handler).serve_forever()
