# Stand-in for SQL Server: serves over TDS on 127.0.0.1:1433 what src/Program.cs sends, each
# database being the sqlite3 file FOLDER/<name>.db; prints the database of each login.
# Run: python3 stubs/sqlserver.py FOLDER
import os, re, socket, sqlite3, struct, sys, threading

FOLDER = sys.argv[1]
BATCHES = open(sys.path[0] + '/../sql/jobs.sql').read().split('\nGO\n')
COLLATION = b'\x09\x04\xd0\x00\x34'


def u16(data, at):
    return struct.unpack_from('<H', data, at)[0]


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def nvarchar(text):
    return struct.pack('<H', len(text) * 2) + text.encode('utf-16-le')


def done(token, count):
    return struct.pack('<BHHQ', token, 0x10, 0, count)


def open_database(name):
    print(name)
    path = f'{FOLDER}/{name}.db'
    batches = [] if os.path.exists(path) else BATCHES[:-1]
    db = sqlite3.connect(':memory:', isolation_level=None)
    db.execute('ATTACH ? AS dbo', (path,))
    for batch in batches:
        batch = re.sub(r'\w+ IDENTITY', 'INTEGER', batch)
        db.execute(re.sub(r'CREATE TYPE (\S+) AS TABLE', r'CREATE TABLE \1', batch))
    return db


def run_batch(db, text):
    cursor = db.execute(re.sub(r'(?is)top\((\d+)\)(.*)', r'\2 limit \1', text))
    rows = cursor.fetchall()
    answer = b'\x81' + struct.pack('<H', len(cursor.description))
    for column in cursor.description:
        answer += struct.pack('<IH', 0, 9) + b'\xe7\x40\x1f' + COLLATION + b_varchar(column[0])
    for row in rows:
        answer += b'\xd1' + b''.join(b'\xff\xff' if v is None else nvarchar(str(v)) for v in row)
    return answer + done(0xFD, len(rows))


def read_value(data, at, plp):
    if not plp:
        length = u16(data, at)
        if length == 0xFFFF:
            return None, at + 2
        return data[at + 2:at + 2 + length].decode('utf-16-le'), at + 2 + length
    if data[at:at + 8] == b'\xff' * 8:
        return None, at + 8
    at, value = at + 8, b''
    while length := struct.unpack_from('<I', data, at)[0]:
        value, at = value + data[at + 4:at + 4 + length], at + 4 + length
    return value.decode('utf-16-le'), at + 4


def call(db, data, at):
    at += 4 + 2 * u16(data, at)
    at += 3 + 2 * data[at]
    for _ in range(3):
        at += 1 + 2 * data[at]
    plp, at = [], at + 2
    for _ in range(u16(data, at - 2)):
        plp.append(data[at + 7:at + 9] == b'\xff\xff')
        at += 15 + 2 * data[at + 14]
    rows, at = [], at + 1
    while data[at] == 1:
        row, at = [], at + 1
        for column in plp:
            value, at = read_value(data, at, column)
            row.append(value)
        rows.append(row)
    parameter, table, body = re.search(r'(?s)@(\w+) (\S+) READONLY AS\s(.*)', BATCHES[-1]).groups()
    db.execute(f'CREATE TEMP TABLE {parameter} AS SELECT * FROM {table} WHERE 0')
    db.executemany(f'INSERT INTO temp.{parameter} VALUES ({",".join("?" * len(plp))})', rows)
    count = db.execute(body.replace('@' + parameter, 'temp.' + parameter)).rowcount
    db.execute(f'DROP TABLE temp.{parameter}')
    return done(0xFE, count)


def serve(connection):
    db, data = None, b''
    while header := connection.recv(8, socket.MSG_WAITALL):
        kind, status, length = struct.unpack('>BBH', header[:4])
        data += connection.recv(length - 8, socket.MSG_WAITALL)
        if not status & 1:
            continue
        start = struct.unpack_from('<I', data)[0]
        if kind == 0x12:
            answer = bytes.fromhex('00000B00060100110001FF0F000000000002')
        elif kind == 0x10:
            at, length = struct.unpack_from('<HH', data, 68)
            db = open_database(data[at:at + 2 * length].decode('utf-16-le'))
            login_ack = b'\x01\x74\x00\x00\x04' + b_varchar('stand-in') + bytes(4)
            answer = b'\xe3\x08\x00\x07\x05' + COLLATION + b'\x00'
            answer += b'\xad' + struct.pack('<H', len(login_ack)) + login_ack + done(0xFD, 0)
        elif kind == 0x01:
            answer = run_batch(db, data[start:].decode('utf-16-le'))
        else:
            answer = call(db, data, start)
        connection.sendall(struct.pack('>BBHHBB', 4, 1, len(answer) + 8, 0, 1, 0) + answer)
        data = b''


listener = socket.create_server(('127.0.0.1', 1433))
while True:
    threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
