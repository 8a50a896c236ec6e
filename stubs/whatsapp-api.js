// Stand-in for the WhatsApp message API named by the `apiWhatsApp` row (url, token), which
// WhatsAppVerificationService posts registration codes to.
// POST /send with "Authorization: Bearer <token>" and JSON {number, text}, number being
// "55" + DDD + fone + "@s.whatsapp.net": each accepted message is appended as one JSON line
// {number, text, at} to the output file and answered 201 {"status":"PENDING", ...}.
// A wrong or missing token gets 401; a bad body 400; another path 404.
//
// Usage: node stubs/whatsapp-api.js <output-file> [port] [token]
//   or WHATSAPP_OUT, WHATSAPP_PORT (default 8792), WHATSAPP_TOKEN. Listens on 127.0.0.1 only.
'use strict';
const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');
const crypto = require('node:crypto');

const out = path.resolve(process.argv[2] || process.env.WHATSAPP_OUT || path.join(__dirname, 'whatsapp-out.jsonl'));
const port = Number(process.argv[3] || process.env.WHATSAPP_PORT || 8792);
const token = process.argv[4] || process.env.WHATSAPP_TOKEN || '';
if (!token) {
  console.error('whatsapp-api: token required (argument 3 or WHATSAPP_TOKEN)');
  process.exit(2);
}

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(body));
}

const server = http.createServer((req, res) => {
  if (req.method !== 'POST' || new URL(req.url, 'http://x').pathname !== '/send') return reply(res, 404, { error: 'not found' });
  if (req.headers.authorization !== 'Bearer ' + token) return reply(res, 401, { error: 'unauthorized' });
  let raw = '';
  req.setEncoding('utf8');
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    let msg;
    try { msg = JSON.parse(raw); } catch { return reply(res, 400, { error: 'invalid JSON' }); }
    const { number, text } = msg || {};
    if (typeof number !== 'string' || !/^55\d{10,11}@s\.whatsapp\.net$/.test(number) || typeof text !== 'string' || !text) {
      return reply(res, 400, { error: 'number (55DDDFONE@s.whatsapp.net) and text are required' });
    }
    fs.appendFileSync(out, JSON.stringify({ number, text, at: new Date().toISOString() }) + '\n');
    reply(res, 201, { key: { remoteJid: number, id: crypto.randomBytes(8).toString('hex').toUpperCase() }, status: 'PENDING' });
  });
});

server.listen(port, '127.0.0.1', () => console.log(`whatsapp-api listening on 127.0.0.1:${port}, writing ${out}`));
