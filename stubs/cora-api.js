// Stand-in for the Cora payment API that CoraService calls at cora.apiReference (the host of the
// `cora` row): POST /token (form grant_type=client_credentials, client_id), POST /v2/invoices
// (Bearer token; a Pix invoice with an EMV "copia e cola" code) and GET /v2/invoices/{id}.
// Plain HTTP on 127.0.0.1: the mTLS client certificate CoraService fetches from R2 is not checked.
// Cora is a billing service: every invoice is created OPEN and stays unpaid. Only a test's own call
// POST /test/invoices/{id}/pay marks one PAID; nothing in the program calls that path.
//
// Usage: node stubs/cora-api.js [port] [clientId]
//   or CORA_PORT (default 8793), CORA_CLIENT_ID (when set, /token refuses any other client_id).
'use strict';
const http = require('node:http');
const crypto = require('node:crypto');

const port = Number(process.argv[2] || process.env.CORA_PORT || 8793);
const clientId = process.argv[3] || process.env.CORA_CLIENT_ID || '';
const tokens = new Set();
const invoices = new Map();     // id -> invoice
const byCode = new Map();       // idempotency code -> id

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(body));
}

function readBody(req, done) {
  let raw = '';
  req.setEncoding('utf8');
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => done(raw));
}

// EMV BR Code (Pix "copia e cola"): TLV fields closed by a CRC16/CCITT-FALSE over the text.
function tlv(id, value) {
  return id + String(value.length).padStart(2, '0') + value;
}

function crc16(text) {
  let crc = 0xffff;
  for (const byte of Buffer.from(text, 'utf8')) {
    crc ^= byte << 8;
    for (let i = 0; i < 8; i++) crc = crc & 0x8000 ? ((crc << 1) ^ 0x1021) & 0xffff : (crc << 1) & 0xffff;
  }
  return crc.toString(16).toUpperCase().padStart(4, '0');
}

function pixEmv(invoice) {
  const ascii = (s, max) => s.normalize('NFD').replace(/[^\x20-\x7e]/g, '').toUpperCase().slice(0, max) || 'X';
  const body =
    tlv('00', '01') +
    tlv('26', tlv('00', 'br.gov.bcb.pix') + tlv('25', `pix.cora.local/qr/${invoice.id}`)) +
    tlv('52', '0000') +
    tlv('53', '986') +
    tlv('54', (invoice.total_amount / 100).toFixed(2)) +
    tlv('58', 'BR') +
    tlv('59', 'BELLALIO MANAGER') +
    tlv('60', 'SAO PAULO') +
    tlv('62', tlv('05', ascii(invoice.code, 25).replace(/[^A-Z0-9]/g, '') || '***')) +
    '6304';
  return body + crc16(body);
}

function bearerOk(req) {
  const auth = req.headers.authorization || '';
  return auth.startsWith('Bearer ') && tokens.has(auth.slice(7));
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://x');
  const parts = url.pathname.split('/').filter(Boolean);

  if (req.method === 'POST' && url.pathname === '/token') {
    return readBody(req, (raw) => {
      const form = new URLSearchParams(raw);
      if (form.get('grant_type') !== 'client_credentials' || !form.get('client_id') || (clientId && form.get('client_id') !== clientId)) {
        return reply(res, 401, { error: 'invalid_client' });
      }
      const token = crypto.randomBytes(24).toString('hex');
      tokens.add(token);
      reply(res, 200, { access_token: token, token_type: 'Bearer', expires_in: 3600 });
    });
  }

  if (req.method === 'POST' && url.pathname === '/v2/invoices') {
    if (!bearerOk(req)) return reply(res, 401, { code: 'AUTH-001', message: 'Token inválido' });
    return readBody(req, (raw) => {
      let body;
      try { body = JSON.parse(raw); } catch { return reply(res, 400, { code: 'REQ-001', message: 'JSON inválido' }); }
      const services = Array.isArray(body.services) ? body.services : [];
      const doc = body.customer && body.customer.document;
      if (!body.code || !services.length || services.some((s) => !Number.isInteger(s.amount) || s.amount <= 0)
        || !doc || !/^\d{14}$/.test(String(doc.identity)) || !body.customer.name
        || !body.payment_terms || !/^\d{4}-\d{2}-\d{2}$/.test(body.payment_terms.due_date || '')
        || !(body.payment_forms || []).includes('PIX')) {
        return reply(res, 400, { code: 'REQ-002', message: 'Dados da cobrança incompletos' });
      }
      if (byCode.has(body.code)) return reply(res, 200, invoices.get(byCode.get(body.code)));
      const invoice = {
        id: 'inv_' + crypto.randomBytes(12).toString('hex'),
        code: body.code,
        status: 'OPEN',
        total_amount: services.reduce((sum, s) => sum + s.amount, 0),
        payment_terms: { due_date: body.payment_terms.due_date },
      };
      invoice.pix = { emv: pixEmv(invoice) };
      invoices.set(invoice.id, invoice);
      byCode.set(invoice.code, invoice.id);
      reply(res, 200, invoice);
    });
  }

  if (req.method === 'GET' && parts.length === 3 && parts[0] === 'v2' && parts[1] === 'invoices') {
    if (!bearerOk(req)) return reply(res, 401, { code: 'AUTH-001', message: 'Token inválido' });
    const invoice = invoices.get(parts[2]);
    return invoice ? reply(res, 200, invoice) : reply(res, 404, { code: 'INV-404', message: 'Cobrança não encontrada' });
  }

  // Test-only: the payer's side. Marks an invoice paid, as Cora does once the Pix is settled.
  if (req.method === 'POST' && parts.length === 4 && parts[0] === 'test' && parts[1] === 'invoices' && parts[3] === 'pay') {
    const invoice = invoices.get(parts[2]);
    if (!invoice) return reply(res, 404, { code: 'INV-404', message: 'Cobrança não encontrada' });
    invoice.status = 'PAID';
    return reply(res, 200, invoice);
  }

  reply(res, 404, { code: 'NOT-FOUND', message: 'Rota não encontrada' });
});

server.listen(port, '127.0.0.1', () => console.log(`cora-api listening on 127.0.0.1:${port}`));
