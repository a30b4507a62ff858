#!/usr/bin/env python3
"""Stand-in for the business web app's origin, https://beauty-demo.example/ (Release.Origin).

Serves the folder origin/ beside this file over HTTPS on 127.0.0.1:443 with the certificate that
the start and test commands make in certs/: the panel (/), the licence page and the pilot update
channel that the Setup build packs into origin/windows-updates/. It logs one line a request with
its Cookie header.
"""
import http.server
import os
import ssl

HERE = os.path.dirname(os.path.abspath(__file__))


class Origin(http.server.SimpleHTTPRequestHandler):
    extensions_map = {**http.server.SimpleHTTPRequestHandler.extensions_map,
                      ".php": "text/html; charset=utf-8", ".html": "text/html; charset=utf-8"}

    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=os.path.join(HERE, "origin"), **kwargs)

    def log_request(self, code="-", size="-"):
        self.log_message('"%s" %s Cookie: %s', self.requestline, code, self.headers.get("Cookie", "-"))


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Origin)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(HERE, "certs", "server.crt"), os.path.join(HERE, "certs", "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
