#!/usr/bin/python3
"""Stand-in for the store's SQL Server (database store, reached by DBHelperSqlServer and SqlBulkCopy).

A small TDS 7.4 server on 127.0.0.1:1433 that speaks just enough of the protocol for Mono's
System.Data.SqlClient: PRELOGIN (no encryption), LOGIN7 (any login is accepted), SQL batches, RPC
sp_executesql, and the bulk load of SqlBulkCopy. Each client gets its own autocommit psycopg2
connection to PostgreSQL database store on 127.0.0.1:1521 (schema: stubs/sql/store.sql); every
statement is turned from the few T-SQL forms DataRun sends into PostgreSQL and handed to it there.
TDS_TRACE=1 logs each statement received and its translation to stderr.
"""
import datetime as dt
import decimal
import os
import re
import socketserver
import struct
import sys
import uuid

import psycopg2
import psycopg2.extras
from psycopg2 import sql as pgsql

HOST, PORT = '127.0.0.1', 1433
PG = dict(host='127.0.0.1', port=1521, user='datarun', dbname='store')
TRACE = bool(os.environ.get('TDS_TRACE'))
COLLATION = bytes.fromhex('0904d00034')  # SQL_Latin1_General_CP1_CI_AS (LCID 0x409, CI, sort id 52)
COLLATION_NAME = 'SQL_Latin1_General_CP1_CI_AS'
EPOCH = dt.datetime(1900, 1, 1)  # day 0 of datetime
DAY1 = dt.datetime(1, 1, 1)      # day 0 of date/datetime2
MORE, ERR, COUNT, ATTN = 0x01, 0x02, 0x10, 0x20  # DONE status bits
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF


def log(*a):
    print(*a, file=sys.stderr, flush=True)


def u16(n):
    return struct.pack('<H', n)


def bvar(s):   # B_VARCHAR: length in characters as a byte, then UCS-2
    b = s.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def usvar(s):  # US_VARCHAR: length as an unsigned short
    b = s.encode('utf-16-le')
    return u16(len(b) // 2) + b


def done(status=0, count=None, curcmd=0, token=DONE):
    if count is not None:
        status |= COUNT
    return struct.pack('<BHHQ', token, status, curcmd, count or 0)


def error(msg, number=50000):
    body = struct.pack('<iBB', number, 1, 16) + usvar(msg) + bvar('DATARUN-TDS') + bvar('') + struct.pack('<i', 1)
    return b'\xaa' + u16(len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + u16(len(body)) + body


# ---------------------------------------------------------------- result columns (what we send)
class Col:
    """One result column: kind is int, bit, float, decimal, datetime, nvarchar or varbinary;
    size is bytes (int/float), characters (nvarchar) or bytes (varbinary), None = (max)."""
    def __init__(self, name, kind, size=None, prec=0, scale=0):
        self.name, self.kind, self.size, self.prec, self.scale = name, kind, size, prec, scale

    def typeinfo(self):
        k, n = self.kind, self.size
        if k == 'int':
            return bytes([0x26, n])                     # INTN
        if k == 'bit':
            return b'\x68\x01'                          # BITN
        if k == 'float':
            return bytes([0x6D, n])                     # FLTN
        if k == 'decimal':
            return bytes([0x6A, 17, self.prec, self.scale])  # DECIMALN
        if k == 'datetime':
            return b'\x6F\x08'                          # DATETIMN
        if k == 'nvarchar':                             # NVARCHAR(n) or (max)
            return b'\xE7' + u16(0xFFFF if n is None else n * 2) + COLLATION
        return b'\xA5' + u16(0xFFFF if n is None else n)  # BIGVARBINARY

    def encode(self, v):
        k = self.kind
        if k in ('nvarchar', 'varbinary'):
            if v is None:
                return b'\xff' * 8 if self.size is None else b'\xff\xff'
            if k == 'varbinary':
                b = bytes(v)
            else:
                b = (v if isinstance(v, str) else str(v)).encode('utf-16-le')
            if self.size is None:  # PLP: total length, one chunk, terminator
                return struct.pack('<QI', len(b), len(b)) + b + b'\0\0\0\0' if b else bytes(12)
            return u16(len(b)) + b
        if v is None:
            return b'\0'
        if k == 'int':
            data = int(v).to_bytes(self.size, 'little', signed=True)
        elif k == 'bit':
            data = b'\1' if v else b'\0'
        elif k == 'float':
            data = struct.pack('<d' if self.size == 8 else '<f', v)
        elif k == 'decimal':
            with decimal.localcontext() as ctx:
                ctx.prec = 80
                n = int(abs(decimal.Decimal(v)).scaleb(self.scale).to_integral_value())
            data = (b'\0' if v < 0 else b'\1') + n.to_bytes(16, 'little')
        else:  # datetime: days since 1900-01-01 and 1/300 s ticks since midnight
            if isinstance(v, dt.datetime):
                v = v.astimezone().replace(tzinfo=None) if v.tzinfo else v
            else:
                v = dt.datetime(v.year, v.month, v.day)
            d = v - EPOCH
            days, ticks = d.days, round((d.seconds + d.microseconds / 1e6) * 300)
            if ticks >= 300 * 86400:
                days, ticks = days + 1, 0
            data = struct.pack('<iI', days, ticks)
        return bytes([len(data)]) + data


# PostgreSQL type oid -> (kind, size)
OIDS = {16: ('bit', 1), 20: ('int', 8), 21: ('int', 2), 23: ('int', 4), 26: ('int', 8),
        700: ('float', 4), 701: ('float', 8), 1700: ('decimal', None), 17: ('varbinary', None),
        1082: ('datetime', 8), 1114: ('datetime', 8), 1184: ('datetime', 8)}


def columns(desc, rows):
    cols = []
    for i, d in enumerate(desc):
        kind, size = OIDS.get(d.type_code, ('nvarchar', None))
        c = Col(d.name, kind, size)
        if kind == 'decimal':
            if d.precision and d.precision <= 1000:  # numeric(p,s); 65535 = no typmod
                c.prec, c.scale = min(d.precision, 38), d.scale
            else:  # numeric without typmod: the scale of the values at hand (10 without any)
                exps = [-r[i].as_tuple().exponent for r in rows if isinstance(r[i], decimal.Decimal) and r[i].is_finite()]
                c.prec, c.scale = 38, min(max(exps + [0]), 18) if exps else 10
        elif d.type_code in (1043, 1042, 19) and d.internal_size and 0 < d.internal_size <= 4000:
            c.size = d.internal_size  # varchar(n), char(n), name
        cols.append(c)
    return cols


def colmetadata(cols):
    out = b'\x81' + u16(len(cols))
    for c in cols:  # user type, flags (nullable, read/write), TYPE_INFO, name
        out += struct.pack('<IH', 0, 0x0005) + c.typeinfo() + bvar(c.name)
    return out


def rowtokens(cols, rows):
    return b''.join(b'\xd1' + b''.join(c.encode(v) for c, v in zip(cols, r)) for r in rows)


# ---------------------------------------------------------------- values the client sends
FIXED = {0x1F: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3B: 4, 0x3E: 8,
         0x3A: 4, 0x3D: 8, 0x7A: 4, 0x3C: 8}      # fixed-length types: size
BYTELEN = {0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24, 0x6A, 0x6C, 0x28, 0x29, 0x2A, 0x2B}  # 1-byte length prefix
SHORTLEN = {0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD}  # nvarchar, nchar, varchar, char, varbinary, binary
LONGLEN = {0x63, 0x23, 0x22}                     # ntext, text, image
CHARS = {0xE7, 0xEF, 0xA7, 0xAF, 0x63, 0x23}
UNICODE = {0xE7, 0xEF, 0x63}


class Reader:
    def __init__(self, data, pos=0):
        self.d, self.pos = data, pos

    def take(self, n):
        b = self.d[self.pos:self.pos + n]
        if len(b) < n:
            raise ValueError('truncated TDS message')
        self.pos += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack('<H', self.take(2))[0]

    def u32(self):
        return struct.unpack('<I', self.take(4))[0]

    def text(self, nchars):
        return self.take(2 * nchars).decode('utf-16-le')

    def typeinfo(self):
        t = self.u8()
        ti = {'t': t, 'len': FIXED.get(t, 0), 'scale': 0}
        if t in (0x6A, 0x6C):
            ti['len'], ti['prec'], ti['scale'] = self.u8(), self.u8(), self.u8()
        elif t in (0x29, 0x2A, 0x2B):
            ti['scale'] = self.u8()
        elif t in BYTELEN and t != 0x28:
            ti['len'] = self.u8()
        elif t in SHORTLEN:
            ti['len'] = self.u16()
        elif t in LONGLEN:
            ti['len'] = self.u32()
        elif t not in FIXED and t != 0x28:
            raise ValueError('unsupported TDS type 0x%02x' % t)
        if t in CHARS:
            ti['coll'] = self.take(5)
        return ti

    def plp(self):
        if struct.unpack('<Q', self.take(8))[0] == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b''
        while True:
            n = self.u32()
            if n == 0:
                return out
            out += self.take(n)

    def value(self, ti):
        t = ti['t']
        if t in FIXED:
            raw = self.take(FIXED[t])
        elif t in BYTELEN:
            raw = self.take(self.u8()) or None
        elif t in SHORTLEN and ti['len'] == 0xFFFF:
            raw = self.plp()
        elif t in SHORTLEN:
            n = self.u16()
            raw = None if n == 0xFFFF else self.take(n)
        else:
            n = self.u32()
            raw = None if n == 0xFFFFFFFF else self.take(n)
        return None if raw is None or t == 0x1F else convert(ti, raw)


def _time(raw, scale):
    return dt.timedelta(microseconds=int.from_bytes(raw, 'little') * 10 ** 6 // 10 ** scale)


def convert(ti, raw):
    t, n = ti['t'], len(raw)
    if t in (0x30, 0x34, 0x38, 0x7F, 0x26):
        return int.from_bytes(raw, 'little', signed=not (n == 1))  # 1 byte = tinyint, unsigned
    if t in (0x32, 0x68):
        return bool(raw[0])
    if t in (0x3B, 0x3E, 0x6D):
        return struct.unpack('<f' if n == 4 else '<d', raw)[0]
    if t in (0x3C, 0x7A, 0x6E):  # money: 1/10000 units, 8 bytes high half first
        v = struct.unpack('<i', raw)[0] if n == 4 else (struct.unpack('<i', raw[:4])[0] << 32) | struct.unpack('<I', raw[4:])[0]
        return decimal.Decimal(v).scaleb(-4)
    if t in (0x3A, 0x3D, 0x6F):  # smalldatetime (days, minutes) / datetime (days, 1/300 s)
        if n == 4:
            d, m = struct.unpack('<HH', raw)
            return EPOCH + dt.timedelta(days=d, minutes=m)
        d, ticks = struct.unpack('<iI', raw)
        return EPOCH + dt.timedelta(days=d, microseconds=ticks * 10 ** 6 // 300)
    if t in (0x6A, 0x6C):
        v = decimal.Decimal(int.from_bytes(raw[1:], 'little')).scaleb(-ti['scale'])
        return v if raw[0] else -v
    if t == 0x24:
        return str(uuid.UUID(bytes_le=raw))
    if t == 0x28:
        return (DAY1 + dt.timedelta(days=int.from_bytes(raw, 'little'))).date()
    if t == 0x29:
        return (DAY1 + _time(raw, ti['scale'])).time()
    if t == 0x2A:
        return DAY1 + dt.timedelta(days=int.from_bytes(raw[-3:], 'little')) + _time(raw[:-3], ti['scale'])
    if t == 0x2B:  # stored as UTC, then the offset in minutes
        utc = DAY1 + dt.timedelta(days=int.from_bytes(raw[-5:-2], 'little')) + _time(raw[:-5], ti['scale'])
        tz = dt.timezone(dt.timedelta(minutes=struct.unpack('<h', raw[-2:])[0]))
        return utc.replace(tzinfo=dt.timezone.utc).astimezone(tz)
    if t in UNICODE:
        return raw.decode('utf-16-le')
    if t in CHARS:  # 8-bit text in the collation's code page (Chinese PRC or Latin-1)
        lcid = int.from_bytes(ti['coll'][:3], 'little') & 0xFFFFF
        return raw.decode('gbk' if lcid == 0x804 else 'cp1252', 'replace')
    return psycopg2.Binary(raw)


# ---------------------------------------------------------------- T-SQL -> PostgreSQL
# strings (N'..'), [names], "names", comments, statement separators, other code
TOKEN = re.compile(r"""([Nn]?'(?:[^']|'')*')|(\[(?:[^\]]|\]\])*\])|("(?:[^"]|"")*")|(--[^\n]*)|(;)"""
                   r"""|((?:[^'\["\-;Nn]|[Nn](?!')|-(?!-))+)""")
PLAIN = re.compile(r'[A-Za-z_][A-Za-z0-9_]*$')
REWRITES = [  # whole-statement forms
    # if exists (select * from sysobjects where id = object_id('X') and ...) drop table X
    (re.compile(r'(?is)^\s*if\s+exists\s*\(.*\bsysobjects\b.*?\)\s*drop\s+table\s+(\S+)\s*$'), r'drop table if exists \1'),
    # select top 0 * into X from Y
    (re.compile(r'(?is)^\s*select\s+top\s+0\s+(.+?)\s+into\s+(\S+)\s+from\s+(.+?)\s*$'), r'create table \2 as select \1 from \3 limit 0'),
    # exec sys.sp_pkeys @table_name = 'X'
    (re.compile(r'(?is)^\s*exec(?:ute)?\s+(?:sys\.)?sp_pkeys\s+(?:@table_name\s*=\s*)?(.+?)\s*$'), r'select * from sp_pkeys(\1)'),
]
# update A set A.c=B.c,.. from T A inner join U B on A.k=B.k
UPDATE_JOIN = re.compile(r'(?is)^\s*update\s+(\w+)\s+set\s+(.+?)\s+from\s+(\S+)\s+(?:as\s+)?(\w+)\s+'
                         r'(?:inner\s+)?join\s+(\S+)\s+(?:as\s+)?(\w+)\s+on\s+(.+?)\s*$')


def name(n):
    """A [bracketed] or "quoted" name: plain names go unquoted (PostgreSQL folds them to lower case,
    so they compare without case like SQL Server's default collation); others are quoted in lower case."""
    return n if PLAIN.match(n) else '"' + n.lower().replace('"', '""') + '"'


def translate(text, params=None):
    """T-SQL batch -> list of PostgreSQL statements; @name parameters become %(name)s."""
    stmts, cur = [], []
    for m in TOKEN.finditer(text):
        s, b, q, comment, semi, code = m.groups()
        if semi or comment:
            if semi:
                stmts.append(''.join(cur))
                cur = []
            continue
        if s:
            piece = s.lstrip('Nn')
        elif b:
            piece = name(b[1:-1].replace(']]', ']'))
        elif q:
            piece = name(q[1:-1].replace('""', '"'))
        else:
            piece = re.sub(r'(?i)@@trancount', '0', code)
            piece = re.sub(r'(?i)\bgetdate\s*\(\s*\)', 'localtimestamp', piece)
            piece = re.sub(r'(?i)\binformation_schema\s*\.\s*columns\b', 'ms_columns', piece)
        if params:  # psycopg2 formats with %: escape ours, then bind @names
            piece = piece.replace('%', '%%')
            if code:
                piece = re.sub(r'@(\w+)', lambda p: '%%(%s)s' % p.group(1).lower()
                               if p.group(1).lower() in params else p.group(0), piece)
        cur.append(piece)
    stmts.append(''.join(cur))
    return [rewrite(s) for s in stmts if s.strip()]


def rewrite(s):
    for pattern, repl in REWRITES:
        if pattern.match(s):
            return pattern.sub(repl, s)
    m = UPDATE_JOIN.match(s)
    if m and m.group(1).lower() == m.group(4).lower():
        alias, sets, table, _, other, oalias, cond = m.groups()
        sets = re.sub(r'(^|,)\s*%s\s*\.\s*' % re.escape(alias), r'\1', sets, flags=re.I)  # set targets lose "A."
        return 'update %s %s set %s from %s %s where %s' % (table, alias, sets, other, oalias, cond)
    return s


PG_ERRORS = {'42P01': 208, '42703': 207, '23505': 2627, '42601': 102}  # SQL Server's numbers for these


# ---------------------------------------------------------------- one client
class Client(socketserver.BaseRequestHandler):
    def handle(self):
        self.size, self.pg, self.bulk = 4096, None, None
        try:
            while True:
                typ, data = self.read()
                if typ is None:
                    break
                if typ == 0x12:
                    self.send(prelogin_reply())
                elif typ == 0x10:
                    self.login(data)
                elif typ == 0x01:  # SQL batch: ALL_HEADERS, then the text
                    self.send(self.run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')))
                elif typ == 0x03:
                    self.send(self.rpc(data))
                elif typ == 0x07:
                    self.send(self.bulkload(data))
                elif typ == 0x06:  # attention: the request already finished
                    self.send(done(ATTN))
                else:
                    self.send(error('packet type %d is not supported by this stand-in' % typ) + done(ERR))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.pg is not None:
                self.pg.close()

    def read(self):
        """One message: packets (8-byte header, big-endian length) until the end-of-message bit."""
        parts = []
        while True:
            hdr = self.recv(8)
            body = hdr and self.recv(struct.unpack('>H', hdr[2:4])[0] - 8)
            if body is None:
                return None, None
            parts.append(body)
            if hdr[1] & 1:
                return hdr[0], b''.join(parts)

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            b = self.request.recv(n - len(buf))
            if not b:
                return None
            buf += b
        return buf

    def send(self, payload):
        step, out = self.size - 8, []
        chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
        for i, ch in enumerate(chunks):
            last = i == len(chunks) - 1
            out.append(struct.pack('>BBHHBB', 4, 1 if last else 0, len(ch) + 8, 51, (i + 1) & 0xFF, 0) + ch)
        self.request.sendall(b''.join(out))

    def login(self, data):
        self.size = max(512, min(32767, struct.unpack_from('<I', data, 8)[0] or 4096))
        off, n = struct.unpack_from('<HH', data, 68)
        db = data[off:off + 2 * n].decode('utf-16-le') or 'store'
        try:
            self.connect()
        except psycopg2.Error as e:
            self.send(error('Login failed: PostgreSQL store: %s' % e, 18456) + done(ERR))
            return
        ack = b'\x01' + struct.pack('>I', 0x74000004) + bvar('Microsoft SQL Server') + bytes([13, 0, 0, 0])
        self.send(envchange(1, bvar(db), bvar('master'))
                  + envchange(7, b'\x05' + COLLATION, b'\x00')
                  + b'\xad' + u16(len(ack)) + ack
                  + envchange(4, bvar(str(self.size)), bvar('4096'))
                  + done())

    def connect(self):
        self.pg = psycopg2.connect(**PG)
        self.pg.autocommit = True

    def rpc(self, data):
        """RPC: only sp_executesql (by name or proc id 10): statement, declarations, then @name values."""
        r = Reader(data, struct.unpack_from('<I', data)[0])
        n = r.u16()
        proc = r.u16() if n == 0xFFFF else r.text(n)
        r.u16()  # option flags
        params = []
        try:
            while r.pos < len(data) and data[r.pos] not in (0x80, 0xFF, 0xFE):
                pname = r.text(r.u8())
                r.u8()  # status flags
                params.append((pname, r.value(r.typeinfo())))
        except ValueError as e:
            return error(str(e)) + done(ERR, token=DONEPROC)
        if proc != 10 and str(proc).lower().split('.')[-1] != 'sp_executesql':
            return error('Could not find stored procedure \'%s\'.' % proc, 2812) + done(ERR, token=DONEPROC)
        named = {p.lstrip('@').lower(): v for p, v in params[2:]}
        return self.run(params[0][1] if params else '', named, rpc=True)

    def run(self, text, params=None, rpc=False):
        """Runs a batch; returns its tokens: results, DONE(INPROC) per statement, final DONE(PROC)."""
        if TRACE:
            log('tds:', text.strip(), params or '')
        out, last, status = b'', -1, 0
        tok = DONEINPROC if rpc else DONE
        try:
            if self.pg is None or self.pg.closed:
                self.connect()
            cur = self.pg.cursor()
            m = re.match(r'(?is)\s*insert\s+bulk\s+(\S+)', text)
            if m:  # SqlBulkCopy announces the table; the rows follow in a bulk load message
                self.bulk = translate(m.group(1))[0]
                return done()
            if 'sp_tablecollations' in text.lower():
                return self.bulk_meta(cur, text)
            for s in translate(text, params):
                if TRACE:
                    log('  pg:', s)
                cur.execute(s, params or None)
                if cur.description is not None:
                    rows = cur.fetchall()
                    cols = columns(cur.description, rows)
                    out += colmetadata(cols) + rowtokens(cols, rows)
                    last = len(out)
                    out += done(MORE, len(rows), 0xC1, tok)
                else:  # a count for DML only; DDL reports none
                    verb = (cur.statusmessage or '').split(' ')[0]
                    cmd = {'UPDATE': 0xC5, 'DELETE': 0xC4, 'INSERT': 0xC3, 'SELECT': 0xC3}.get(verb)
                    last = len(out)
                    out += done(MORE, cur.rowcount if cmd and cur.rowcount >= 0 else None, cmd or 0, tok)
        except Exception as e:  # psycopg2.Error, or a message this stand-in cannot read
            msg = (getattr(getattr(e, 'diag', None), 'message_primary', None) or str(e)).strip()
            log('tds: error: %s | %s' % (msg, ' '.join(text.split())[:300]))
            out += error(msg, PG_ERRORS.get(getattr(e, 'pgcode', None), 50000))
            status, last = ERR, -1
        if rpc:
            return out + b'\x79' + struct.pack('<i', 0 if status == 0 else 1) + done(status, token=DONEPROC)
        if last < 0:
            return out + done(status)
        return out[:last + 1] + u16(struct.unpack_from('<H', out, last + 1)[0] & ~MORE) + out[last + 3:]

    def bulk_meta(self, cur, text):
        """SqlBulkCopy's first query: select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF;
        exec ..sp_tablecollations_100 N'T'. Answers: 0, T's columns (no rows), one collation row per column."""
        m = re.search(r'(?is)fmtonly\s+on\s+select\s+\*\s+from\s+(.+?)\s+set\s+fmtonly\s+off', text)
        if not m:
            raise ValueError('unexpected bulk copy query')
        cur.execute('select * from %s limit 0' % translate(m.group(1))[0])
        cols = columns(cur.description, [])
        trancount = Col('', 'int', 4)
        meta = [Col('colid', 'int', 2), Col('name', 'nvarchar', 128), Col('tds_collation_100', 'varbinary', 5),
                Col('collation_name', 'nvarchar', 128)]
        rows = [(i + 1, c.name, COLLATION if c.kind == 'nvarchar' else None,
                 COLLATION_NAME if c.kind == 'nvarchar' else None) for i, c in enumerate(cols)]
        return (colmetadata([trancount]) + rowtokens([trancount], [(0,)]) + done(MORE, 1, 0xC1)
                + colmetadata(cols) + done(MORE)
                + colmetadata(meta) + rowtokens(meta, rows) + done(0, len(rows), 0xC1))

    def bulkload(self, data):
        """Bulk load message: COLMETADATA (the types we declared for the table), ROW tokens, DONE."""
        table, self.bulk = self.bulk, None
        try:
            r, cols, rows = Reader(data), [], []
            while r.pos < len(data):
                t = r.u8()
                if t == 0x81:
                    for _ in range(r.u16()):
                        r.u32(), r.u16()  # user type, flags
                        ti = r.typeinfo()
                        if ti['t'] in LONGLEN:
                            r.text(r.u16())  # table name of text/ntext/image
                        cols.append((r.text(r.u8()), ti))
                elif t == 0xD1:
                    rows.append([r.value(ti) for _, ti in cols])
                elif t == 0xFD:
                    break
                else:
                    raise ValueError('unexpected token 0x%02x in bulk load' % t)
            if table is None:
                raise ValueError('bulk load without insert bulk')
            if rows:
                q = pgsql.SQL('insert into {} ({}) values %s').format(
                    pgsql.SQL(table), pgsql.SQL(',').join(pgsql.Identifier(n) for n, _ in cols))
                psycopg2.extras.execute_values(self.pg.cursor(), q, rows, page_size=1000)
            if TRACE:
                log('tds: bulk load into %s: %d rows' % (table, len(rows)))
            return done(0, len(rows))
        except Exception as e:
            msg = (getattr(getattr(e, 'diag', None), 'message_primary', None) or str(e)).strip()
            log('tds: bulk load error: %s' % msg)
            return error(msg, PG_ERRORS.get(getattr(e, 'pgcode', None), 4815)) + done(ERR)


def prelogin_reply():
    """VERSION 13.0, ENCRYPTION NOT_SUP, INSTOPT ok, MARS off."""
    opts = [(0, bytes([13, 0, 0x0F, 0xA0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
    head, body, off = b'', b'', 5 * len(opts) + 1
    for t, d in opts:
        head += struct.pack('>BHH', t, off + len(body), len(d))
        body += d
    return head + b'\xff' + body


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    with Server((HOST, PORT), Client) as srv:
        log('tds: SQL Server stand-in on %s:%d, PostgreSQL database %s on %s:%d'
            % (HOST, PORT, PG['dbname'], PG['host'], PG['port']))
        srv.serve_forever()
