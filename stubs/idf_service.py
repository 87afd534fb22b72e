#!/usr/bin/env python3
"""Stand-in for the remote diagnostics (IDF) service that SolutionFinder asks (python3 standard library only).

Usage: python3 idf_service.py PORT [DATA_FILE]   (PORT 0 takes a free one; DATA_FILE defaults to idf_data.json here)

Answers a POST of {"ProductInstance": url, "Services": [...], "IsLocalHost": bool} with the instance, with
&isonline=online (its serial number is listed online in the data) or &isonline=offline appended, and, unless
IsLocalHost, for SFS the data's solutions for its product number and language; an unknown product number gets
one solution of type NoProductFound. Prints where it listens, then each request as a JSON line.
"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'idf_data.json')) as f:
    DATA = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        print(json.dumps(request), flush=True)
        instance = request['ProductInstance']
        query = {name: values[0] for name, values in parse_qs(urlsplit(instance).query).items()}
        online = query.get('serialnumber', '').lower() in [serial.lower() for serial in DATA['online']]
        answer = {'ProductInstance': instance + '&isonline=' + ('online' if online else 'offline')}
        if not request['IsLocalHost'] and 'SFS' in request['Services']:
            product = DATA['solutions'].get(query.get('productnumber', '').lower())
            answer['SfsResult'] = [{'Signature': {}, 'SolutionType': 'NoProductFound', 'Title': 'Product not found'}] if product is None else product.get(query.get('lc', ''), [])
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
print('IDF stand-in on http://127.0.0.1:%d/' % server.server_address[1], flush=True)
server.serve_forever()
