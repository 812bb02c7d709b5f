#!/usr/bin/env python3
"""Stand-in for the vendor's web server (www.quanotra.example, www.vendor.example), for CresusUpdater.

Serves http on 127.0.0.1:80 and https on 127.0.0.1:443; stubs/start runs it:
  GET  /load/<name>                       the file stubs/www/load/<name>, 404 when absent
  GET  /updates?software=<s>&version=<v>  the newest version of <s> in stubs/catalog.txt, 404 for an unknown one
  POST /telemetry?customer=<c>&app=<a>    stores the body as a file in the telemetry folder, 200;
                                          400 without a customer code

Usage: server.py CERT KEY TELEMETRY_FOLDER
"""
import http.server
import os
import ssl
import sys
import threading
import time
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
LOAD = os.path.join(HERE, "www", "load")
CATALOG = os.path.join(HERE, "catalog.txt")


def newest_version(software):
    with open(CATALOG, encoding="utf-8") as f:
        for line in f:
            fields = line.split()
            if len(fields) == 2 and fields[0] == software:
                return fields[1]
    return None


class Handler(http.server.BaseHTTPRequestHandler):
    telemetry = None
    counter = 0
    lock = threading.Lock()

    def answer(self, status, body=b"", content_type="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path.startswith("/load/"):
            name = os.path.basename(urllib.parse.unquote(url.path[len("/load/"):]))
            path = os.path.join(LOAD, name)
            if name and os.path.isfile(path):
                with open(path, "rb") as f:
                    kind = "text/html" if name.endswith(".htm") else "text/plain"
                    return self.answer(200, f.read(), kind + "; charset=utf-8")
        elif url.path == "/updates":
            version = newest_version(query.get("software", [""])[0])
            if version:
                return self.answer(200, version.encode())
        self.answer(404, b"not found")

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path != "/telemetry":
            return self.answer(404, b"not found")
        customer = "".join(c for c in query.get("customer", [""])[0] if c.isalnum() or c == "-")
        app = "".join(c for c in query.get("app", [""])[0] if c.isalnum())
        if not customer:
            return self.answer(400, b"customer code missing")
        with Handler.lock:
            Handler.counter += 1
            name = "%d-%04d-%s-%s.xml" % (time.time_ns(), Handler.counter, customer, app)
        with open(os.path.join(Handler.telemetry, name), "wb") as f:
            f.write(data)
        self.answer(200, b"ok")


def main():
    cert, key, Handler.telemetry = sys.argv[1:4]
    os.makedirs(Handler.telemetry, exist_ok=True)
    plain = http.server.ThreadingHTTPServer(("127.0.0.1", 80), Handler)
    secure = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    secure.socket = context.wrap_socket(secure.socket, server_side=True)
    threading.Thread(target=plain.serve_forever, daemon=True).start()
    secure.serve_forever()


if __name__ == "__main__":
    main()
