#!/usr/bin/env python3
"""Stand-in for the PrintControl licensing cloud (a licence server, not rebuilt here).

It ALWAYS refuses: every request, whatever its method or path, gets HTTP 401 with a short JSON
reason. It listens on 127.0.0.1 only. Usage: python3 stubs/licensing-cloud.py [port]  (default 5080)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get('Content-Length') or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({'ok': False, 'error': 'license_refused',
                           'reason': 'This licensing stand-in refuses every licence.'}).encode()
        self.send_response(401)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = refuse

    def log_message(self, fmt, *args):
        sys.stderr.write('licensing-cloud: ' + (fmt % args) + '\n')


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    ThreadingHTTPServer(('127.0.0.1', port), Refuse).serve_forever()
