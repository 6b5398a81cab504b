#!/usr/bin/env python3
"""Stand-in for the world-record service (pubstat), which can't be reached here: a small HTTP server on
127.0.0.1 that the program reaches as its HTTP proxy (HTTP_PROXY=http://127.0.0.1:PORT). It answers
action=wr with the lines of records.txt beside it, and an error line when idk is empty.
Usage: python3 stubs/PubStat/pubstat.py [PORT]   (default 8080)"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

RECORDS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "records.txt")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        if not query.get("idk", [""])[0]:
            body = b"Identification is required\n"
        elif query.get("action", [""])[0] == "wr":
            with open(RECORDS, "rb") as f:
                body = f.read()
        else:
            body = b"Unknown action\n"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler).serve_forever()
