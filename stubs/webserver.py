#!/usr/bin/env python3
"""Stand-in for the maker's firmware web server.

An HTTP proxy on 127.0.0.1 that answers requests for http://firmware.example/firmware/SOS/<name>
from the files of one folder (stubs/firmware by default), so the program keeps its own address:
point it here with http_proxy=http://127.0.0.1:<port>. Anything else gets 404.

    python3 stubs/webserver.py PORT [FOLDER]
"""
import http.server
import os
import sys

PREFIX = 'http://firmware.example/firmware/SOS/'


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path[len(PREFIX):] if self.path.startswith(PREFIX) else ''
        path = os.path.join(self.server.folder, name)
        if not name or '/' in name or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            data = f.read()
        self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port = int(sys.argv[1])
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'firmware')
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler)
    server.folder = folder
    print('firmware server on 127.0.0.1:%d serving %s' % (port, folder), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
