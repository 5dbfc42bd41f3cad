# A stand-in for SQL Server, not SQL Server: the TDS SprocRun uses; runs procedure P of database D, stubs/D/P.sql, on SQLite's stubs/D.db
import os, socket, sqlite3, struct, sys
os.chdir(sys.path[0])
def done(t, s=16, n=0): return struct.pack('<BHHQ', t, s, 0, n)
def msg(t, c, text):
	b = struct.pack('<iBBH', 0, 1, c, len(text)) + text.encode('utf-16le') + bytes(6)
	return struct.pack('<BH', t, len(b)) + b
s = socket.create_server(('127.0.0.1', 1433))
while 1:
	c = s.accept()[0]
	while h := c.recv(8, socket.MSG_WAITALL):
		b = c.recv(h[2] * 256 + h[3] - 8, socket.MSG_WAITALL)
		r = done(253)
		if h[0] == 18: r = b'\0\0\13\0\6\1\0\21\0\1\377' + bytes(6) + b'\2'
		if h[0] == 16:
			o, n = struct.unpack('<HH', b[68:72])
			db = b[o:o + 2 * n].decode('utf-16le')
			r = b'\255\12\0\1\164\0\0\4\0' + bytes(4) + r
		if h[0] == 3:
			o = struct.unpack('<I', b[:4])[0] + 2
			r = b''
			try:
				q = sqlite3.connect(db + '.db')
				for x in open('%s/%s.sql' % (db, b[o:o + 2 * b[o - 2]].decode('utf-16le'))).read().split(';'):
					x = x.strip()
					if x[:5].upper() == 'PRINT': r += msg(171, 0, x[5:].strip(" '"))
					elif x: r += done(255, 16, max(q.execute(x).rowcount, 0))
				q.commit()
				r += done(254)
			except Exception as e: r += msg(170, 16, str(e)) + done(254, 2)
		c.sendall(struct.pack('>BBHI', 4, 1, len(r) + 8, 0) + r)
