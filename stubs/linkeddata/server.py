#!/usr/bin/env python3
"""Stand-in for the linked-data services that the linkeddata action calls (id.loc.gov's label service,
VIAF's sourceID, the OCLC work), not those services. Answers GET PATH with a 302 whose X-Uri and Location
headers are the URI that data.tsv holds for PATH, matched without regard to case; 404 when it holds none.
Usage: python3 server.py PORT (it listens on this machine only)."""
import os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.tsv"), encoding="utf-8") as data:
    URIS = dict((path.lower(), uri) for path, uri in (line.rstrip("\n").split("\t") for line in data if "\t" in line))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        uri = URIS.get(urllib.parse.unquote(self.path).lower())
        self.send_response(302 if uri else 404)
        if uri:
            self.send_header("X-Uri", uri)
            self.send_header("Location", uri)
        self.send_header("Content-Length", "0")
        self.end_headers()


HTTPServer(("localhost", int(sys.argv[1])), Handler).serve_forever()
