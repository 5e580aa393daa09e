"""Stand-in for the Sunshine seats (devices): one listener per seat on <host>:47989, the port the connect command
checks first. The Moonlight stand-in sends one line, 'PAIR <pin> <client>' or 'STREAM <client>'. A seat accepts
a pairing only with the PIN that the backend was given for it (give_pin), and a stream only from a client that
paired with it; it holds the stream until the client hangs up. The backend (backend.py) starts the seats."""
import socketserver
import threading

PORT = 47989


class Seat:
    def __init__(self, host):
        self.host = host
        self.paired = set()      # clients that paired with this seat
        self.accepted = set()    # pair tickets whose PIN this seat accepted
        self.given = None        # (pin, ticket) the backend was given
        self.streams = 0
        self.ended = False       # the remote session on this seat ended
        self.cond = threading.Condition()

    def give_pin(self, pin, ticket):
        with self.cond:
            self.given = (pin, ticket)
            self.cond.notify_all()

    def pair(self, pin, client):
        with self.cond:
            self.cond.wait_for(lambda: self.given is not None, timeout=60)
            given, self.given = self.given, None
        if given is None or given[0] != pin:
            return False
        self.paired.add(client)
        self.accepted.add(given[1])
        return True


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        seat = self.server.seat
        words = self.rfile.readline().decode().split()
        if len(words) == 3 and words[0] == 'PAIR':
            self.wfile.write(b'OK\n' if seat.pair(words[1], words[2]) else b'FAIL\n')
        elif len(words) == 2 and words[0] == 'STREAM' and words[1] in seat.paired:
            self.wfile.write(b'OK\n')
            seat.streams += 1
            seat.ended = False
            try:
                self.rfile.read()
            finally:
                seat.streams -= 1
        else:
            self.wfile.write(b'DENY\n')


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def start(hosts):
    seats = {}
    for host in hosts:
        server = Server((host, PORT), Handler)
        server.seat = seats[host] = Seat(host)
        threading.Thread(target=server.serve_forever, daemon=True).start()
    return seats
