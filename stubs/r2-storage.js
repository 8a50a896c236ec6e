// Stand-in for Cloudflare R2 object storage, the one CloudflareR2Client (the updater) downloads
// version packages from and CoraService (the program) fetches its Cora certificate from.
// GET /<path> returns the file <folder>/<path>; the updater asks for
// /bellalio/versoes/{v}/{v}.zip, CoraService for /cora/certificado/{ambiente}/certificate.pem.
// Only the bearer-token access is served (the `cloudflare` row with tokenValue set and no
// secretAccessKey): a request without "Authorization: Bearer <token>" gets 401, a missing file 404.
//
// Usage: node stubs/r2-storage.js [folder] [port] [token]
//   or R2_FOLDER, R2_PORT (default 8790), R2_TOKEN. Listens on 127.0.0.1 only.
'use strict';
const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');

const folder = path.resolve(process.argv[2] || process.env.R2_FOLDER || path.join(__dirname, 'r2-data'));
const port = Number(process.argv[3] || process.env.R2_PORT || 8790);
const token = process.argv[4] || process.env.R2_TOKEN || '';
if (!token) {
  console.error('r2-storage: token required (argument 3 or R2_TOKEN)');
  process.exit(2);
}

const server = http.createServer((req, res) => {
  if (req.method !== 'GET') {
    res.writeHead(405).end();
    return;
  }
  if (req.headers.authorization !== 'Bearer ' + token) {
    res.writeHead(401, { 'Content-Type': 'text/plain' }).end('Unauthorized');
    return;
  }
  let key;
  try {
    key = decodeURIComponent(new URL(req.url, 'http://x').pathname);
  } catch {
    res.writeHead(400).end();
    return;
  }
  const file = path.resolve(folder, '.' + key);
  if (!file.startsWith(folder + path.sep)) {
    res.writeHead(404).end();
    return;
  }
  fs.stat(file, (err, st) => {
    if (err || !st.isFile()) {
      res.writeHead(404, { 'Content-Type': 'text/plain' }).end('NoSuchKey');
      return;
    }
    res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': st.size });
    fs.createReadStream(file).pipe(res);
  });
});

server.listen(port, '127.0.0.1', () => console.log(`r2-storage listening on 127.0.0.1:${port}, folder ${folder}`));
