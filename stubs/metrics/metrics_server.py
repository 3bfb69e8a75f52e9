#!/usr/bin/env python3
"""Stand-in for the metrics server that platform/Statistic.cs sends the start report to.

Serves on 127.0.0.1 and the port given on the command line. It takes the report both as an HTTP
proxy receives it (an absolute URL) and in the plain form (a path), prints the path and each query
parameter decoded, one per line, and answers 200 with the number of reports received so far.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit


class ReportHandler(BaseHTTPRequestHandler):
    reports = 0

    def do_GET(self):
        url = urlsplit(self.path)
        ReportHandler.reports += 1
        print(url.path, flush=True)
        for name, value in parse_qsl(url.query, keep_blank_values=True):
            print("%s=%s" % (name, value), flush=True)
        body = str(ReportHandler.reports).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), ReportHandler).serve_forever()
