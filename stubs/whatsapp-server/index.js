// Stand-in for the Bellalio WhatsApp server (the Node.js "NodeTemplate" that InstallService copies
// into each instance folder; the real one drives WhatsApp through @whiskeysockets packages and is not
// in the repository). Node built-ins only. It serves, on config.json's port and bindAddress, what
// ServerApiService and InstallService call:
//   GET  /health             {status, uptime, connection}
//   GET  /identity           {instanceId, name, connection, uptime} from instance-identity.json
//   GET  /status   (Bearer)  {status, qr}: qr is the pairing text while the session waits for a scan
//   POST /start    (Bearer)  opens the session at once when the folder holds a pairing (pairing.json);
//                            else leaves it 'connecting' with a fresh random QR text until paired
//   POST /stop     (Bearer)  closes the session
//   POST /test/pair (Bearer) plays the phone scanning the QR (nothing in the program calls it): keeps the
//                            pairing in pairing.json and opens the session; 409 when no QR is waiting
//   POST /send     (Bearer)  {to, message, attachments?} -> 202, one JSON line appended to sent.log
//   WS   /events   (Bearer)  {event, data} frames on connection changes (when enableWebSocket)
// A missing or wrong token gets 401. Prints "listening <port>" once bound.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const folder = __dirname;
const readJson = (name) => JSON.parse(fs.readFileSync(path.join(folder, name), 'utf8'));
const config = readJson('config.json');
const identity = readJson('instance-identity.json');
const startedAt = Date.now();
let connection = 'close';
let qr = null;
const pairingFile = path.join(folder, 'pairing.json');
const sockets = new Set();

const uptime = () => (Date.now() - startedAt) / 1000;
const authorized = (req) => {
  const header = req.headers['authorization'] || '';
  const token = header.startsWith('Bearer ') ? header.slice(7) : '';
  const expected = Buffer.from(config.authToken || '');
  const given = Buffer.from(token);
  return expected.length > 0 && given.length === expected.length && crypto.timingSafeEqual(given, expected);
};
const reply = (res, code, body) => {
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(body === undefined ? '' : JSON.stringify(body));
};
const readBody = (req) => new Promise((resolve, reject) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
  req.on('error', reject);
});

function wsFrame(text) {
  const payload = Buffer.from(text);
  const len = payload.length;
  const head = len < 126 ? Buffer.from([0x81, len])
    : len < 65536 ? Buffer.from([0x81, 126, len >> 8, len & 255])
    : Buffer.concat([Buffer.from([0x81, 127]), (() => { const b = Buffer.alloc(8); b.writeBigUInt64BE(BigInt(len)); return b; })()]);
  return Buffer.concat([head, payload]);
}
function setConnection(value) {
  connection = value;
  const frame = wsFrame(JSON.stringify({ event: 'connection', data: { connection } }));
  for (const s of sockets) s.write(frame);
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://localhost');
  const route = `${req.method} ${url.pathname}`;
  if (route === 'GET /health') return reply(res, 200, { status: 'ok', uptime: uptime(), connection });
  if (route === 'GET /identity') return reply(res, 200, { instanceId: identity.instanceId, name: identity.name || config.name, connection, uptime: uptime() });
  if (!['GET /status', 'POST /start', 'POST /stop', 'POST /send', 'POST /test/pair'].includes(route)) return reply(res, 404, { error: 'not found' });
  if (!authorized(req)) return reply(res, 401, { error: 'unauthorized' });

  if (route === 'GET /status') return reply(res, 200, { status: connection, qr });
  if (route === 'POST /start') {
    if (connection !== 'open' && !fs.existsSync(pairingFile)) {
      qr = qr || `2@${crypto.randomBytes(24).toString('base64')},${crypto.randomBytes(32).toString('base64')}`;
      setConnection('connecting');
    } else setConnection('open');
    return reply(res, 200, { status: connection });
  }
  if (route === 'POST /test/pair') {
    if (!qr) return reply(res, 409, { error: 'no QR waiting for a scan' });
    fs.writeFileSync(pairingFile, JSON.stringify({ pairedAt: new Date().toISOString() }));
    qr = null;
    setConnection('open');
    return reply(res, 200, { status: connection });
  }
  if (route === 'POST /stop') { qr = null; setConnection('close'); return reply(res, 200, { status: connection }); }

  let body;
  try { body = JSON.parse(await readBody(req)); } catch { return reply(res, 400, { error: 'invalid json' }); }
  const attachments = Array.isArray(body.attachments) ? body.attachments : [];
  if (typeof body.to !== 'string' || !/^\d{8,15}@s\.whatsapp\.net$/.test(body.to)) return reply(res, 400, { error: 'invalid recipient' });
  if (!(typeof body.message === 'string' && body.message.length > 0) && attachments.length === 0) return reply(res, 400, { error: 'empty message' });
  if (connection !== 'open') return reply(res, 503, { error: 'session not open' });
  const id = crypto.randomUUID();
  fs.appendFileSync(path.join(folder, 'sent.log'), JSON.stringify({ id, at: new Date().toISOString(), to: body.to, message: body.message || '', attachments }) + '\n');
  return reply(res, 202, { id, status: 'sent' });
}

const server = http.createServer((req, res) => {
  handle(req, res).catch((err) => reply(res, 500, { error: String(err && err.message) }));
});

server.on('upgrade', (req, socket) => {
  const key = req.headers['sec-websocket-key'];
  if (!config.enableWebSocket || new URL(req.url, 'http://localhost').pathname !== '/events' || !key || !authorized(req)) {
    socket.end('HTTP/1.1 401 Unauthorized\r\nConnection: close\r\n\r\n');
    return;
  }
  const accept = crypto.createHash('sha1').update(key + '258EAFA5-E914-47DA-95CA-C5AB0DC85B11').digest('base64');
  socket.write('HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n' +
    `Sec-WebSocket-Accept: ${accept}\r\n\r\n`);
  sockets.add(socket);
  socket.write(wsFrame(JSON.stringify({ event: 'connection', data: { connection } })));
  // A close frame (opcode 8) from the client ends the socket; other frames are ignored.
  socket.on('data', (buf) => { if ((buf[0] & 0x0f) === 8) socket.end(Buffer.from([0x88, 0])); });
  socket.on('close', () => sockets.delete(socket));
  socket.on('error', () => sockets.delete(socket));
});

server.listen(config.port, config.bindAddress || '127.0.0.1', () => {
  console.log(`listening ${config.port}`);
});
const shutdown = () => server.close(() => process.exit(0));
process.on('SIGTERM', shutdown);
process.on('SIGINT', shutdown);
