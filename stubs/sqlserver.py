# Stand-in for SQL Server: a small TDS 7.4 server that runs each statement on SQLite.
# Usage: python3 stubs/sqlserver.py [port=1433] [database file=ontime.db] (as src/OnTime.config's ConString names)
import re, socketserver, sqlite3, struct, sys

COLL = b'\x09\x04\xd0\x00\x34'
FMT = {(0x26, 1): 'B', (0x26, 2): 'h', (0x26, 4): 'i', (0x26, 8): 'q', (0x68, 1): 'B', (0x6d, 4): 'f', (0x6d, 8): 'd'}


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def param(self):  # TYPE_INFO and value of an RPC parameter
        t = self.unpack('B')
        if t in (0x26, 0x68, 0x6d):
            ti = bytes([t, self.unpack('B')])
            n = self.unpack('B')
            return ti, struct.unpack('<' + FMT[t, n], self.take(n))[0] if n else None
        ti = bytes([t]) + self.take(4 if t == 0x63 else 2) + (self.take(5) if t in (0x63, 0xe7) else b'')
        if t == 0x63:
            n = self.unpack('i')
            data = None if n < 0 else self.take(n)
        elif t not in (0xe7, 0xa5):
            raise ValueError('unsupported parameter type 0x%02X' % t)
        elif ti[1:3] == b'\xff\xff':  # PLP
            data = None if self.unpack('Q') == 2 ** 64 - 1 else b''
            while data is not None and (n := self.unpack('I')):
                data += self.take(n)
        else:
            n = self.unpack('H')
            data = None if n == 0xffff else self.take(n)
        return ti, data.decode('utf-16le') if data is not None and t != 0xa5 else data


def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def token(t, body):
    return bytes([t]) + struct.pack('<H', len(body)) + body


def envchange(kind, new):
    return token(0xe3, bytes([kind, len(new)]) + new + b'\0')


def done(status=0, count=0):
    return struct.pack('<BHHQ', 0xfd, status, 0, count)


def error(number, message):
    body = struct.pack('<iBBH', number, 1, 16, len(message)) + message.encode('utf-16le')
    return token(0xaa, body + bvarchar('') + bvarchar('') + struct.pack('<i', 1)) + done(2)


def value(ti, v):  # v encoded for TYPE_INFO ti
    t = ti[0]
    if (t, ti[1]) in FMT:
        return b'\0' if v is None else bytes([ti[1]]) + struct.pack('<' + FMT[t, ti[1]], float(v) if t == 0x6d else int(v))
    plp = ti[1:3] == b'\xff\xff'
    if v is None:
        return b'\xff' * (8 if plp else 2)
    data = v if isinstance(v, bytes) else str(v).encode('utf-16le' if t == 0xe7 else 'utf-8')
    if not plp:
        return struct.pack('<H', len(data)) + data
    return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'


def rows(cur):
    data, tis = cur.fetchall(), []
    for c in range(len(cur.description)):
        v = next((r[c] for r in data if r[c] is not None), '')
        tis.append(b'\x26\x08' if isinstance(v, int) else b'\x6d\x08' if isinstance(v, float)
                   else b'\xa5\xff\xff' if isinstance(v, bytes) else b'\xe7\xff\xff' + COLL)
    meta = b''.join(struct.pack('<IH', 0, 1) + ti + bvarchar(d[0]) for ti, d in zip(tis, cur.description))
    return (b'\x81' + struct.pack('<H', len(tis)) + meta
            + b''.join(b'\xd1' + b''.join(map(value, tis, r)) for r in data))


def execute(db, sql, args, outs=()):
    # T-SQL's "SELECT @x = expr ..." / "SET @x = expr" runs as "SELECT expr ..."; the row sets the output parameters
    m = re.match(r'(?is)\s*(?:SET|SELECT)\s+(@\w+\s*=.*?)(\bFROM\b.*)?$', sql)
    names = re.findall(r'@(\w+)\s*=(?!=)', m[1]) if outs and m else []
    cur = db.execute('SELECT ' + re.sub(r'@\w+\s*=(?!=)', '', m[1]) + (m[2] or '') if names else sql, args)
    out = b''
    if names:
        args.update(zip(names, cur.fetchone() or ()))
    elif cur.description:
        out = rows(cur)
    for i, name, ti in outs:
        out += b'\xac' + struct.pack('<H', i) + bvarchar(name) + b'\x01' + struct.pack('<IH', 0, 0) + ti + value(ti, args[name[1:]])
    return out + (done(0x10, cur.rowcount) if cur.rowcount >= 0 else done())


def rpc(db, r):
    n = r.unpack('H')
    if n != 0xffff:
        return error(2812, "Could not find stored procedure '%s'." % r.take(2 * n).decode('utf-16le'))
    r.take(4)  # procedure id (sp_executesql) and option flags
    params = []
    while r.pos < len(r.data):
        name = r.take(2 * r.unpack('B')).decode('utf-16le')
        status = r.unpack('B')
        params.append((name, status) + r.param())
    args = {p[0][1:]: p[3] for p in params[2:]}
    outs = [(i, p[0], p[2]) for i, p in enumerate(params) if i >= 2 and p[1] & 1]
    return execute(db, params[0][3], args, outs)


def transaction(db, r):
    request = r.unpack('H')  # 5 begin, 7 commit, 8 rollback
    if request == 5 or db.in_transaction:
        db.execute({5: 'BEGIN', 7: 'COMMIT', 8: 'ROLLBACK'}[request])
    return envchange({5: 8, 7: 9, 8: 10}[request], struct.pack('<Q', 1) if request == 5 else b'') + done()


class Handler(socketserver.StreamRequestHandler):
    def read(self):
        kind, status, data = 0, 0, b''
        while not status & 1:
            header = self.rfile.read(8)
            if len(header) < 8:
                raise EOFError
            kind, status, n = struct.unpack('>BBH', header[:4])
            data += self.rfile.read(n - 8)
        return kind, data

    def send(self, data):
        for i in range(0, max(len(data), 1), 4088):
            chunk = data[i:i + 4088]
            last = i + 4088 >= len(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (i // 4088 + 1) & 255, 0) + chunk)

    def handle(self):
        db = sqlite3.connect(DATABASE, timeout=30, isolation_level=None, check_same_thread=False)
        try:
            while True:
                kind, data = self.read()
                if kind == 0x12:
                    self.send(b'\x01\x00\x06\x00\x01\xff\x02')
                elif kind == 0x10:
                    self.send(envchange(7, COLL) + token(0xad, b'\x01\x74\x00\x00\x04\x00\x01\x00\x00\x00') + done())
                elif kind == 6:
                    self.send(done(0x20))
                else:
                    r = Reader(data)
                    r.pos = r.unpack('I')  # ALL_HEADERS
                    try:
                        self.send({1: lambda db, r: execute(db, r.data[r.pos:].decode('utf-16le'), {}),
                                   3: rpc, 14: transaction}[kind](db, r))
                    except Exception as e:
                        self.send(error(50000, str(e)))
        except EOFError:
            pass
        finally:
            db.close()


if __name__ == '__main__':
    DATABASE = sys.argv[2] if len(sys.argv) > 2 else 'ontime.db'
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('localhost', int(sys.argv[1]) if len(sys.argv) > 1 else 1433), Handler).serve_forever()
