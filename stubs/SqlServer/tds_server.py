#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TCP server speaking the part of TDS 7.4 that Mono's SqlClient
uses (prelogin without TLS, any login, SQL batches, sp_executesql RPCs) and handing each statement
on to SQLite. At start it creates a fresh database file from the T-SQL schema.

usage: tds_server.py SCHEMA.sql DATABASE.db PORT"""
import datetime, os, re, socketserver, sqlite3, struct, sys, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
BASE = datetime.datetime(1900, 1, 1)
lock = threading.Lock()


def translate(sql):
    """T-SQL as the site sends it -> SQLite statements."""
    out = []
    for stmt in sql.split(';'):
        if not stmt.strip():
            continue
        stmt = re.sub(r'INT\s+IDENTITY\s*\(1,\s*1\)\s+PRIMARY\s+KEY', 'INTEGER PRIMARY KEY AUTOINCREMENT', stmt, flags=re.I)
        ret = re.search(r'\s+OUTPUT\s+(?:INSERTED|DELETED)\.(\w+)', stmt, re.I)
        if ret:
            stmt = stmt[:ret.start()] + stmt[ret.end():] + ' RETURNING ' + ret.group(1)
        top = re.search(r'\bTOP\s+(\d+)\s', stmt, re.I)
        if top:
            stmt = stmt[:top.start()] + stmt[top.end():] + ' LIMIT ' + top.group(1)
        out.append(stmt)
    return out


def us(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(token, status, count=0):
    return struct.pack('<BHHQ', token, status, 0xC1, count)


def column_type(values):
    value = next((v for v in values if v is not None), '')
    if isinstance(value, int):
        return b'\x26\x04'
    if isinstance(value, datetime.datetime):
        return b'\x6f\x08'
    return b'\xe7' + struct.pack('<H', 8000) + COLLATION


def encode(kind, value):
    if kind[0] == 0x26:
        return b'\x00' if value is None else struct.pack('<Bi', 4, value)
    if kind[0] == 0x6f:
        if value is None:
            return b'\x00'
        delta = value - BASE
        return struct.pack('<BiI', 8, delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
    if value is None:
        return b'\xff\xff'
    data = str(value).encode('utf-16-le')
    return struct.pack('<H', len(data)) + data


def results(db, sql, params, token):
    """Runs a batch and returns its TDS tokens, SQL errors as ERROR tokens."""
    out = b''
    statements = translate(sql)
    try:
        with lock:
            for i, stmt in enumerate(statements):
                cur = db.execute(stmt, params if '@' in stmt else ())
                rows = cur.fetchall()
                if cur.description:
                    kinds = [column_type([r[c] for r in rows]) for c in range(len(cur.description))]
                    out += b'\x81' + struct.pack('<H', len(kinds))
                    for kind, col in zip(kinds, cur.description):
                        out += struct.pack('<IH', 0, 1) + kind + b_varchar(col[0])
                    for row in rows:
                        out += b'\xd1' + b''.join(encode(k, v) for k, v in zip(kinds, row))
                count = len(rows) if cur.description else max(cur.rowcount, 0)
                out += done(token, 0x10 | (0x01 if i < len(statements) - 1 else 0), count)
    except sqlite3.Error as e:
        msg = us(str(e))
        body = struct.pack('<iBB', 50000, 1, 16) + msg + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
        out += b'\xaa' + struct.pack('<H', len(body)) + body + done(token, 0x02)
    if token == 0xFF:
        out += b'\x79' + struct.pack('<i', 0) + done(0xFE, 0)
    return out


def read_param(data, pos):
    """One RPC parameter: returns (name, value, next position)."""
    n = data[pos]
    name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
    pos += 2 + 2 * n
    kind = data[pos]
    if kind == 0x26:
        size = data[pos + 2]
        value = int.from_bytes(data[pos + 3:pos + 3 + size], 'little', signed=True) if size else None
        return name, value, pos + 3 + size
    if kind == 0x6f:
        if data[pos + 2] == 0:
            return name, None, pos + 3
        days, ticks = struct.unpack_from('<iI', data, pos + 3)
        value = BASE + datetime.timedelta(days=days, seconds=ticks / 300)
        return name, value.strftime('%Y-%m-%d %H:%M:%S.%f')[:23], pos + 11
    if kind == 0xe7:
        pos += 8
        size, = struct.unpack_from('<H', data, pos)
        if size == 0xFFFF:
            return name, None, pos + 2
        return name, data[pos + 2:pos + 2 + size].decode('utf-16-le'), pos + 2 + size
    raise ValueError('unsupported parameter type 0x%02x' % kind)


class Handler(socketserver.BaseRequestHandler):
    def recv_exact(self, n):
        buf = b''
        while len(buf) < n:
            part = self.request.recv(n - len(buf))
            if not part:
                raise EOFError
            buf += part
        return buf

    def read_message(self):
        data = b''
        while True:
            kind, status, length = struct.unpack('>BBH', self.recv_exact(8)[:4])
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def send(self, payload):
        for i in range(0, max(len(payload), 1), 4088):
            part = payload[i:i + 4088]
            last = i + 4088 >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        db = self.server.db
        try:
            while True:
                kind, data = self.read_message()
                if kind == 0x12:
                    options = [(0, bytes([15, 0, 7, 208, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b'\0\0\0\0'), (4, b'\x00')]
                    head, body, offset = b'', b'', 5 * len(options) + 1
                    for token, value in options:
                        head += struct.pack('>BHH', token, offset + len(body), len(value))
                        body += value
                    self.send(head + b'\xff' + body)
                elif kind == 0x10:
                    ack = b'\x01\x74\x00\x00\x04' + b_varchar('stub') + b'\x0f\x00\x07\xd0'
                    env = b'\x07' + bytes([5]) + COLLATION + b'\x00'
                    self.send(b'\xe3' + struct.pack('<H', len(env)) + env +
                              b'\xad' + struct.pack('<H', len(ack)) + ack + done(0xFD, 0))
                elif kind == 0x01:
                    skip, = struct.unpack_from('<I', data)
                    self.send(results(db, data[skip:].decode('utf-16-le'), {}, 0xFD))
                elif kind == 0x03:
                    pos, = struct.unpack_from('<I', data)
                    pos += 6  # 0xFFFF, proc id (sp_executesql), option flags
                    values = []
                    while pos < len(data):
                        name, value, pos = read_param(data, pos)
                        values.append((name.lstrip('@'), value))
                    self.send(results(db, values[0][1], dict(values[2:]), 0xFF))
        except (EOFError, ConnectionError):
            pass


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    schema, path, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
    sqlite3.register_converter('DATETIME', lambda b: datetime.datetime.fromisoformat(b.decode()))
    if os.path.exists(path):
        os.remove(path)
    db = sqlite3.connect(path, isolation_level=None, check_same_thread=False, detect_types=sqlite3.PARSE_DECLTYPES)
    with open(schema, encoding='utf-8') as f:
        for stmt in translate(f.read()):
            db.execute(stmt)
    server = Server(('127.0.0.1', port), Handler)
    server.db = db
    print('SQL Server stand-in on 127.0.0.1:%d, database %s' % (port, path), flush=True)
    server.serve_forever()
