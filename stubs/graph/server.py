# Stand-in for the Facebook Graph API, which can't be had here: answers GET /<user>/albums and
# GET /<album id>/photos from albums.json beside it, as JSON in the Graph API's "data" shape.
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'albums.json')))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split('?')[0].strip('/').split('/')
        body = None
        if len(parts) == 2 and parts[1] == 'albums' and parts[0] in DATA['users']:
            body = {'data': [{'id': a['id'], 'name': a['name']} for a in DATA['users'][parts[0]]]}
        elif len(parts) == 2 and parts[1] == 'photos':
            for albums in DATA['users'].values():
                for album in albums:
                    if album['id'] == parts[0]:
                        body = {'data': album['photos']}
        data = json.dumps(body if body is not None else {'error': {'message': 'Unknown path'}}).encode()
        self.send_response(200 if body is not None else 404)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8090), Handler).serve_forever()
