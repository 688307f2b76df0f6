// Stand-in for the auction-automation server: only what the launcher calls.
// GET /health names the service, GET / carries the csrf token, POST /api/shutdown checks it and stops.
import http from 'node:http';
import crypto from 'node:crypto';

const token = crypto.randomBytes(16).toString('hex');
const server = http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/health') {
    res.writeHead(200, { 'content-type': 'application/json' });
    res.end(JSON.stringify({ ok: true, service: 'auction-automation' }));
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'content-type': 'text/html; charset=utf-8' });
    res.end(`<!doctype html><html><head><meta charset="utf-8"><meta name="csrf" content="${token}"></head><body><h1>auction-automation</h1></body></html>`);
  } else if (req.method === 'POST' && req.url === '/api/shutdown') {
    req.resume();
    if (req.headers['x-auction-csrf'] !== token) { res.writeHead(403); res.end('forbidden'); return; }
    res.writeHead(200, { 'content-type': 'application/json' });
    res.end('{"ok":true}', () => process.exit(0));
  } else {
    res.writeHead(404); res.end();
  }
});
server.on('error', (e) => { console.error(e.message); process.exit(1); });
server.listen(4319, '127.0.0.1');
