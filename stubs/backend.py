"""Stand-in for the backend server (Config.ServerBase), at the address PCROOMMGR_SERVER_BASE gives
(default http://127.0.0.1:3000). Its data is backend.json; it starts the Sunshine seat stand-ins that are up
(seats.py) and answers from its data and from what it was sent:
  /downloads/manifest.json, /downloads/<setup>  the manifest and the setups that build.sh made (out/downloads)
  /api/manager/...                             the routes ServerApi calls
  /api/go/login, /api/go/connect, /api/go/inquiry   the routes GoApp calls through GoApi
  /stub/state (what it recorded), /stub/end-session?host= (ends a seat's remote session), for tests and tries."""
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

import seats

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, 'backend.json'), encoding='utf-8') as f:
    DATA = json.load(f)
SEATS = seats.start([host for host, up in DATA['seats'].items() if up])
TOKENS = dict(DATA['tokens'])   # connect token -> remote seat
TICKETS = {}                    # pair ticket -> seat host
SESSIONS = {}                   # go session token -> user
BOUND = set()                   # users who gave their store code
STATE = {'pings': [], 'inquiries': []}


def new_ticket(host):
    ticket = secrets.token_hex(8)
    TICKETS[ticket] = host
    return ticket


def manifest(h, q, b):
    return 200, {'version': DATA['version'], 'programs': DATA['programs']}


def verify(h, q, b):
    t = TOKENS.get(b.get('token'))
    if not t:
        return 401, {'success': False, 'error': 'invalid or expired token'}
    r = {'success': True, 'remote_type': t['remote_type'], 'remote_id': t.get('remote_id', t.get('sunshine_host'))}
    if t['remote_type'] == 'sunshine':
        host = t['sunshine_host']
        seat = SEATS.get(host)
        r.update(sunshine_host=host, pair_ticket=new_ticket(host), need_pair=not (seat and seat.paired))
    return 200, r


def ping(h, q, b):
    STATE['pings'].append(b.get('nonce'))
    return 200, {'ok': True}


def sunshine_pin(h, q, b):
    seat = SEATS.get(TICKETS.get(b.get('pair_ticket')))
    if not seat:
        return 404, {'success': False, 'status': 404, 'error': 'unknown ticket or seat down'}
    seat.give_pin(b.get('pin'), b['pair_ticket'])
    return 200, {'success': True, 'status': 200}


def sunshine_paired(h, q, b):
    seat = SEATS.get(TICKETS.get(q.get('ticket')))
    return 200, {'paired': bool(seat) and q.get('ticket') in seat.accepted, 'status': 200}


def sunshine_failover(h, q, b):
    current = TICKETS.get(b.get('pair_ticket'))
    if current is None:
        return 200, {'ok': False, 'reason': 'unknown ticket'}
    free = [s for s in SEATS.values() if s.host != current and not s.streams]
    if not free:
        return 200, {'ok': False, 'waiting': True, 'reason': 'no free seat'}
    return 200, {'ok': True, 'host': free[0].host, 'pair_ticket': new_ticket(free[0].host)}


def stream_alive(h, q, b):
    seat = SEATS.get(q.get('host'))
    return 200, {'active': bool(seat) and seat.streams > 0 and not seat.ended}


def session_user(h):
    return SESSIONS.get((h.headers.get('Authorization') or '').replace('Bearer ', '', 1))


def go_login(h, q, b):
    user = DATA['users'].get(b.get('username'))
    if not user or user['password'] != b.get('password'):
        return 401, {'error': '아이디 또는 비밀번호가 맞지 않아요.'}
    session = secrets.token_hex(16)
    SESSIONS[session] = b['username']
    return 200, {'token': session}


def go_connect(h, q, b):
    name = session_user(h)
    if not name:
        return 401, {'error': '다시 로그인해 주세요.'}
    user = DATA['users'][name]
    if 'refuse' in user:
        return 403, {'error': user['refuse'], 'kakao_url': DATA['kakao_url']}
    if name not in BOUND:
        code = b.get('store_code')
        if code != user['store_code']:
            return 200, {'need_store_code': True, 'error': '매장 코드가 맞지 않아요.' if code else ''}
        BOUND.add(name)
    token = secrets.token_hex(8)
    TOKENS[token] = {'remote_type': 'sunshine', 'sunshine_host': user['seat']}
    return 200, {'token': token}


def go_inquiry(h, q, b):
    name = session_user(h)
    if not name:
        return 401, {'error': '다시 로그인해 주세요.'}
    STATE['inquiries'].append({'user': name, 'message': b.get('message'), 'state': b.get('state')})
    return 200, {'ok': True}


def end_session(h, q, b):
    SEATS[q['host']].ended = True
    return 200, {'ok': True}


ROUTES = {
    ('GET', '/downloads/manifest.json'): manifest,
    ('POST', '/api/manager/verify'): verify,
    ('POST', '/api/manager/ping'): ping,
    ('POST', '/api/manager/sunshine-pin'): sunshine_pin,
    ('GET', '/api/manager/sunshine-paired'): sunshine_paired,
    ('POST', '/api/manager/sunshine-failover'): sunshine_failover,
    ('GET', '/api/manager/stream-alive'): stream_alive,
    ('POST', '/api/go/login'): go_login,
    ('POST', '/api/go/connect'): go_connect,
    ('POST', '/api/go/inquiry'): go_inquiry,
    ('GET', '/stub/state'): lambda h, q, b: (200, STATE),
    ('POST', '/stub/end-session'): end_session,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        n = int(self.headers.get('Content-Length') or 0)
        b = json.loads(self.rfile.read(n)) if n else {}
        fn = ROUTES.get((method, url.path))
        if fn:
            status, obj = fn(self, q, b)
            return self.reply(status, json.dumps(obj, ensure_ascii=False).encode(), 'application/json; charset=utf-8')
        setup = os.path.join(HERE, 'out', 'downloads', os.path.basename(url.path))
        if method == 'GET' and url.path.startswith('/downloads/') and os.path.isfile(setup):
            with open(setup, 'rb') as f:
                return self.reply(200, f.read(), 'application/octet-stream')
        self.reply(404, b'{"error": "not found"}', 'application/json')

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    base = urlparse(os.environ.get('PCROOMMGR_SERVER_BASE') or 'http://127.0.0.1:3000')
    ThreadingHTTPServer((base.hostname, base.port), Handler).serve_forever()
