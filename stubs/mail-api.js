// Stand-in for the HTTPS mail API that EmailVerificationService falls back to when SMTP fails
// (AppConfig.Email.ApiUrl, header X-Bellalio-Key = AppConfig.Email.ApiKey).
// POST <any path> with JSON {to, subject, html}: each accepted message is appended as one JSON
// line {to, subject, html, at} to the output file, and the answer is {"success":true}.
// A wrong or missing key gets 401 {"success":false,"error":...}; a bad body 400.
//
// Usage: node stubs/mail-api.js <output-file> [port] [key]
//   or MAIL_OUT, MAIL_PORT (default 8791), MAIL_KEY. Listens on 127.0.0.1 only.
'use strict';
const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');

const out = path.resolve(process.argv[2] || process.env.MAIL_OUT || path.join(__dirname, 'mail-out.jsonl'));
const port = Number(process.argv[3] || process.env.MAIL_PORT || 8791);
const key = process.argv[4] || process.env.MAIL_KEY || '';
if (!key) {
  console.error('mail-api: key required (argument 3 or MAIL_KEY)');
  process.exit(2);
}

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(body));
}

const server = http.createServer((req, res) => {
  if (req.method !== 'POST') return reply(res, 405, { success: false, error: 'method not allowed' });
  if (req.headers['x-bellalio-key'] !== key) return reply(res, 401, { success: false, error: 'chave inválida' });
  let raw = '';
  req.setEncoding('utf8');
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    let msg;
    try { msg = JSON.parse(raw); } catch { return reply(res, 400, { success: false, error: 'JSON inválido' }); }
    const { to, subject, html } = msg || {};
    if (typeof to !== 'string' || !/^[^@\s]+@[^@\s]+\.[^@\s]+$/.test(to) || typeof subject !== 'string' || typeof html !== 'string') {
      return reply(res, 400, { success: false, error: 'to, subject e html são obrigatórios' });
    }
    fs.appendFileSync(out, JSON.stringify({ to, subject, html, at: new Date().toISOString() }) + '\n');
    reply(res, 200, { success: true });
  });
});

server.listen(port, '127.0.0.1', () => console.log(`mail-api listening on 127.0.0.1:${port}, writing ${out}`));
