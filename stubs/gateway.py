#!/usr/bin/env python3
"""Stand-in for the gateway (PORT), its relay (PORT+1) and a session host that echoes lines (PORT+2)."""
import json, os, secrets, socket, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from socketserver import StreamRequestHandler, ThreadingTCPServer

PORT = int((sys.argv + ['8700'])[1])
LATEST = os.environ.get('LATEST', '1.1.0')
USERS = {'alice': ('Alice Example', 'calc', 'ledger'), 'bob': ('Bob Example',)}  # password: the user name
APPS = {'calc': ('Calculator', 'apps01'), 'ledger': ('Ledger', 'ledger01')}
tokens, relays = {}, {}


class Gateway(BaseHTTPRequestHandler):
    def answer(self, body, code=200):
        self.send_response(code)
        self.end_headers()
        self.wfile.write(body if type(body) is bytes else json.dumps(body).encode())

    def do_GET(self):
        if self.path == '/download':
            return self.answer(b'<h1>Download Bririlix</h1>')
        have, latest = ([int(n) for n in v.split('.')] for v in (self.path.split('=')[1], LATEST))
        self.answer({'update_available': have < latest, 'latest': LATEST})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        name, app, token = body.get('user'), body.get('app'), secrets.token_hex(8)
        if self.path == '/api/login':
            if name not in USERS or name != body.get('password'):
                return self.answer({'error': 'bad_login', 'message': 'Wrong user name or password.'}, 401)
            for old in [t for t in tokens if tokens[t] == name]:
                del tokens[old]  # a new sign-in ends the user's earlier session
            tokens[token] = name
            apps = [{'id': a, 'name': APPS[a][0], 'server': APPS[a][1]} for a in USERS[name][1:]]
            return self.answer({'token': token, 'name': USERS[name][0], 'apps': apps})
        name = tokens.get(self.headers['Authorization'][7:])
        if not name:
            return self.answer({'error': 'unauthorized', 'message': 'Your session has ended. Sign in again.'}, 401)
        ticket = {'program': '||' + app, 'connect': {'host': '127.0.0.1', 'port': PORT + 2}}
        if app == 'ledger':
            relays[token] = ('127.0.0.1', PORT + 2)
            ticket['relay'] = {'host': '127.0.0.1', 'port': PORT + 1, 'token': token}
        self.answer(ticket)


def pipe(source, target):
    try:
        while data := source.recv(65536):
            target.sendall(data)
        target.shutdown(socket.SHUT_RDWR)  # either side closing ends both
    except OSError:
        pass


class Relay(StreamRequestHandler):
    rbufsize = 0  # unbuffered: what follows the token line is left for the session

    def handle(self):
        token = self.rfile.readline().decode().strip()
        if token in relays:
            with socket.create_connection(relays[token]) as far:
                threading.Thread(target=pipe, args=(far, self.request)).start()
                pipe(self.request, far)


class SessionHost(StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            self.wfile.write(line)


ThreadingTCPServer.daemon_threads = ThreadingTCPServer.allow_reuse_address = True
for port, handler in ((PORT + 1, Relay), (PORT + 2, SessionHost)):
    threading.Thread(target=ThreadingTCPServer(('127.0.0.1', port), handler).serve_forever, daemon=True).start()
server = ThreadingHTTPServer(('127.0.0.1', PORT), Gateway)
print('listening', flush=True)
server.serve_forever()
